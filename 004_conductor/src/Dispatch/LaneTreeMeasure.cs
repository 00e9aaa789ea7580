using System.Collections.Generic;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// One fact for one lane checkout's `safe-to-delete?` assessment — measured by the
/// worktree adapter.
/// </summary>
public sealed record LaneTreeMeasure(
    string RepoPath,
    string WorktreePath,
    string LaneBranch,
    bool Exists,
    string? Head,
    string? CurrentBranch,
    string? Dirty,
    string? LaneBranchTip,
    IReadOnlyList<string>? Unaccepted);
