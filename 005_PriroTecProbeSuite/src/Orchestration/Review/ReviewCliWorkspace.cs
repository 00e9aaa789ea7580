namespace PriroTec.ProbeSuite.Orchestration.Review;

/// <summary>
/// The materialized per-case workspace: a fresh <c>git worktree</c> checked out to the case's
/// baseline, with the pre-apply setup block's outcome already resolved.
/// </summary>
/// <param name="WorktreeDir">Fresh, exclusively-owned git worktree.</param>
/// <param name="BaselineSha">The baseline the worktree is checked out to.</param>
/// <param name="SetupBlock">Non-<c>null</c> when the pre-apply setup degraded.</param>
/// <param name="PrunedPaths">Repository-relative paths pruned from this case's seed patch;
/// <c>null</c> when nothing was pruned.</param>
/// <param name="ApplyMode">The setup's apply mode, or <c>null</c> when none was recorded.</param>
public sealed record ReviewCliWorkspace(
    string WorktreeDir,
    string BaselineSha,
    string? SetupBlock = null,
    IReadOnlyList<string>? PrunedPaths = null,
    string? ApplyMode = null)
{
    /// <summary>
    /// Whether the setup block completed: <c>true</c> exactly when <see cref="SetupBlock"/>
    /// is <c>null</c>.
    /// </summary>
    public bool Ready => SetupBlock is null;
}
