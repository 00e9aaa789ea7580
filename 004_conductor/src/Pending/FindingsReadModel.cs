/*
 * Defines PendingOwners, who a pending item belongs to: the operator, a review identity, or a
 * sweep.
 */
using System.Text.Json;

namespace PriroTec.Conductor.Pending;

public static class PendingOwners
{
    public const string Operator = "operator";
    public const string ReviewIdentity = "review-kimligi";
    public const string Sweep = "supurme";
}
