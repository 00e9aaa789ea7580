using PriroTec.Conductor.Dispatch.Turns;

namespace PriroTec.Conductor.Work;

// One agent bound on a lane. Id is the lane id (LN-NNNN); Status is the binding's
// own status while the binding stands, else the lane's status once it's closed.
// Host/Dispatch/Turn/Intent/Build come from a joined Opus pending when one exists;
// they annotate, never drive the state. Lane and WorktreePath come from the lane
// itself. TaskNumber/TaskRef/PhaseNumber come from the binding row. LaneStatus is
// the lane's own (legacy) status - the agent itself may have outlived the lane.
public sealed record WorkAgent(
    string Id, string Status, string? LaneStatus, string? Host,
    string? DispatchId, string? TurnId, string? TurnName, string? Intent,
    string Lane, string WorktreePath,
    int TaskNumber, string? TaskRef, int PhaseNumber, DateTimeOffset OpenedAt,
    LaneBuildState? Build);
