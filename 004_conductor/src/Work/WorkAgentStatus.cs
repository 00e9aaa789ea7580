using PriroTec.Conductor.Dispatch.Turns;

namespace PriroTec.Conductor.Work;

// Ajan durumlari: lane holder durumlari, dikkat isteyenden calisana oncelik sirasiyla.
public static class WorkAgentStatus
{
    public static readonly IReadOnlyList<string> Precedence =
        [LaneOccupancyStatus.Locked, LaneOccupancyStatus.Unmeasured, LaneOccupancyStatus.AwaitingCoordinator,
            LaneOccupancyStatus.AwaitingBuild, LaneOccupancyStatus.Running];

    // Ajan durumu lane holder durumunun kendisidir; bilinmeyen durum da oldugu gibi tasinir.
    public static string Of(string laneStatus) => laneStatus;
}
