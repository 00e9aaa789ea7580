namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// One lane row of a <see cref="LaneOccupancyReport"/> — a lane as it stands RIGHT NOW: which lane it is, whether it is
/// repo-seated, who holds it, its live build state, its timestamps and status, and its lock.
/// Derived views with more structure behind the scalars are inline records rather than strings.
/// </summary>
public sealed record LaneOccupancyRow(
    string Key, string WorktreePath, string? Project, string App, string Module, string Lane,
    bool Seated, bool? Enabled, DateTimeOffset? PreparedAt, string Status,
    IReadOnlyList<LaneHolder> Holders, LaneBuildState Build, DateTimeOffset? LastUsedAt,
    LaneLock? Lock = null, LaneGitState? Git = null,
    string? TreeAbsenceCode = null);
