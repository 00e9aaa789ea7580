namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// A worktree the dispatch tool can target. <see cref="Branch"/> is the branch
/// derived from the worktree's directory name (<c>branch/&lt;safe-dir-name&gt;</c>),
/// which is what <c>lane.fork.merge-this-change</c> expects and matches how
/// <c>git worktree list --porcelain</c> surfaces the worktree's HEAD.
/// </summary>
/// <param name="Path">Absolute worktree root path (where <c>.git</c> lives).</param>
/// <param name="Branch">Lane branch name (e.g., "branch/gemma4-think", "branch/main").</param>
/// <param name="SyncSkipReason">
/// When non-null, the most recent <c>lane.sync.project-overrides</c> attempt
/// against this worktree failed with one of the structured skip reasons
/// (<c>:no-dev-ui-overrides-source</c>, <c>:conflicting-dev-ui-overrides-sources</c>,
/// <c>:dev-ui-path-not-found</c>, or <c>:exec-error:&lt;tail&gt;</c>). Null when the
/// lane synced cleanly (or sync was disabled by env).
/// </param>
/// <param name="Identity">
/// When non-null, the per-worktree git author identity result for this lane.
/// Describes whether the conductor wrote a dedicated
/// <c>user.name</c>/<c>user.email</c> into the worktree's git config
/// (<see cref="WorktreeIdentity.WrittenKeys"/>) or skipped with a structured
/// diagnosis (<see cref="WorktreeIdentity.SkipReason"/>). Null means the
/// provisioning step was disabled or never ran for this lane.
/// </param>
/// <param name="SparseDisabled">
/// When non-null, a description of why <c>git sparse-checkout</c> was left
/// disabled for this lane at the most recent fork / self-heal. Null means
/// sparse-checkout was enabled cleanly. The string is informational and
/// surfaced by the register endpoint plus the conductor_worktree_info MCP
/// tool — operators can re-enable by hand via
/// <c>git sparse-checkout init --cone</c>.
/// </param>
public sealed record WorktreeInfo(
    string Path,
    string Branch,
    string? SyncSkipReason = null,
    WorktreeIdentity? Identity = null,
    string? SparseDisabled = null);
