/*
 * Defines LaneOccupancyStatus, the string states of a lane: running, awaiting the coordinator,
 * awaiting a build, locked, empty, or unmeasured.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

public static class LaneOccupancyStatus
{
    public const string Running = "calisiyor";
    public const string AwaitingCoordinator = "koordinator-bekliyor";
    public const string AwaitingBuild = "build-bekliyor";
    public const string Locked = "kilitli";
    public const string Empty = "bos";
    public const string Unmeasured = "olculemedi";
}
