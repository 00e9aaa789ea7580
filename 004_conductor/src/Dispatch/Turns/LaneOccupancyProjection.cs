using System.Collections.Generic;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The exact inputs a reading is largely built from; turning them into seat rows is deliberately side-effect free.
/// </summary>
public sealed record LaneOccupancyInputs(
    LanesConfig Seats,
    IReadOnlyList<PriroTec.Conductor.Dispatch.Pat.LaneTree> Trees,
    IReadOnlyList<TurnLaneOccupant> Occupants,
    IReadOnlyList<TurnPeer> Peers,
    IReadOnlyList<string> RosterWarnings,
    IReadOnlyList<TurnWorktreeUse> Uses,
    IReadOnlyList<PriroTec.Conductor.Dispatch.Builds.BuildLaneTreeRequest> LaneJobs,
    System.Func<string, string, LaneBuildState> ReadJob);
