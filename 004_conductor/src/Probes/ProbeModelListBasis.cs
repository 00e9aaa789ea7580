/*
 * Names what a probe model list was based on: live, snapshot, or none.
 */
namespace PriroTec.Conductor.Probes;

public static class ProbeModelListBasis
{
    public const string Live = "live";
    public const string Snapshot = "snapshot";
    public const string None = "none";
}
