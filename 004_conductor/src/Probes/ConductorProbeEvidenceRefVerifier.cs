/*
 * Reasons an evidence reference could not be resolved: missing, outside the root, conflicting, or
 * conflicting with its parent.
 */
using System.Text.Json;
using PriroTec.ProbeSuite.Evidence;

namespace PriroTec.Conductor.Probes;

public static class ProbeEvidenceUnresolvedReasons
{
    public const string Missing = "missing";
    public const string OutsideRoot = "outside-root";
    public const string Conflict = "conflict";
    public const string ParentConflict = "parent-conflict";
}
