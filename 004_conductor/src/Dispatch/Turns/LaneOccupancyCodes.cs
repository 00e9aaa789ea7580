using System.Collections.Generic;
namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Stable wire outcomes for resolving each part of a lane's occupancy. The Turkish text lives in the
/// message catalog; these codes are the contract the API and UI act on, byte-for-byte unchanged.
/// </summary>
public static class LaneOccupancyCodes
{
    public const string HostAlive = "turn.lane.host.alive";
    public const string HostDead = "turn.lane.host.dead";
    public const string HostNotInRoster = "turn.lane.host.not.in.roster";
    public const string HostUnmeasured = "turn.lane.host.unmeasured";
    public const string HostUnborn = "turn.lane.host.unborn";
    public const string HostAwaitingBuild = "turn.lane.host.awaiting.build";
    public const string ReleasedByOwner = "lane.lock.released.by.owner";
    public const string ReleasedByOwnerUnmeasured = "lane.lock.released.by.owner.unmeasured";
    public const string ReleasedByAnyOwnerAbsent = "lane.lock.released.by.any.owner.absent";
    public const string ReleasedByAnyNoAddress = "lane.lock.released.by.any.no.address";
    public const string CoordinatorNoAddress = "lane.coordinator.absence.no.address";
    public const string TreeNotRecorded = "lane.tree.absence.not.recorded";
    public const string TreeNotPrepared = "lane.tree.absence.not.prepared";
    public const string BuildMissing = "lane.build.absence.missing";
    public const string BuildUnreadable = "lane.build.absence.unreadable";
    public const string GitNoPath = "lane.git.absence.no.path";
    public const string GitTreeMissing = "lane.git.absence.tree.missing";
    public const string GitUnreadable = "lane.git.absence.unreadable";

    /// <summary>Truth the resolvers hold but must not silently drop: an absence, a probe, or build data that failed.</summary>
    public const string Conflict = "turn.lane.conflict";

    /// <summary>The per-lane slot every detail resolver degrades into instead of aborting the table.</summary>
    public const string WarningsSlot = "warnings";

    /// <summary>The table-level slot for lanes whose recorded records hand the same tree to unrelated owners.</summary>
    public const string ConflictsSlot = "laneConflicts";

    /// <summary>Every wire code the occupancy surface can emit.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        HostAlive, HostDead, HostNotInRoster, HostUnmeasured, HostUnborn, HostAwaitingBuild,
        ReleasedByOwner, ReleasedByOwnerUnmeasured, ReleasedByAnyOwnerAbsent, ReleasedByAnyNoAddress,
        CoordinatorNoAddress, TreeNotRecorded, TreeNotPrepared, BuildMissing, BuildUnreadable,
        GitNoPath, GitTreeMissing, GitUnreadable, Conflict
    ];
}
