/*
 * Defines CoordinatorLiveness, four status strings for a coordinator, one of which is an
 * unmeasured state.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

public static class CoordinatorLiveness
{
    public const string Live = "canli";
    public const string LiveNameChanged = "canli-ad-degisti";
    public const string Absent = "defterde-yok";
    public const string Unmeasured = "olculemedi";
}
