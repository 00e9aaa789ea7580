/*
 * Defines TurnProfileApplicationStatus: the applied profile matched, deviated, or went unmeasured.
 */
using PriroTec.Conductor.Dispatch.Profiles;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnProfileApplicationStatus
{
    public const string Matched = "eslesti";
    public const string Deviation = "sapma";
    public const string Unmeasured = "olculemedi";
}
