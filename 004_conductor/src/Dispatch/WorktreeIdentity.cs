using System.Text.Json.Serialization;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// Result of conductor's per-worktree git author identity step
/// (<c>lane.git.identity</c>). Lets operators distinguish lane-attributed
/// commits from commits made directly in the base checkout by setting a
/// dedicated <c>user.name</c>/<c>user.email</c> in the worktree's local git
/// config, sharing the user's GPG signing key so
/// <c>commit.gpgsign=true</c> still produces verified-status commits.
///
/// Carried on every <see cref="WorktreeInfo"/> the conductor exposes via
/// <c>/v1/worktrees</c> and the <c>conductor_worktree_info</c> MCP tool so
/// the user-facing UI can show which agent made each commit.
/// </summary>
/// <param name="Name">
/// The resolved author name (template-rendered against
/// <c>suggested_commit_identity_name_template</c> in
/// <c>client_overrides.yaml</c>; falls back to <c>"$agent-name on prirotec"</c>).
/// Populated even when provisioning was skipped — handler-side
/// <see cref="WorktreeResult.Identity"/> surfaces "what we WOULD have used"
/// in skip cases (test fixtures asserting template renders).
/// </param>
/// <param name="Email">The resolved author email.</param>
/// <param name="WrittenKeys">
/// The git config keys actually written into this worktree's local config
/// (e.g., <c>["user.name", "user.email"]</c> on full success, narrower set on
/// partial success, empty on skip). Operators / tests assert against this list
/// to distinguish "wrote both", "wrote one", "skipped".
/// </param>
/// <param name="SkipReason">
/// Structured skip label when provisioning was attempted but aborted. Null on
/// success. Surface in <see cref="Describe"/> so chat replies fold it into
/// their lane breakdown without the caller needing to inspect the structured
/// payload.
/// </param>
public sealed record WorktreeIdentity(
    string Name,
    string Email,
    IReadOnlyList<string> WrittenKeys,
    string? SkipReason)
{
    /// <summary>
    /// One-line description suitable for dropping into a chat reply's lane
    /// breakdown (e.g., <c>(identity: &lt;name&gt; &lt;&lt;email&gt;&gt;)</c>
    /// or <c>(identity: skipped — git-config-failed)</c>). Keep it short — full
    /// structured data lives in <see cref="WrittenKeys"/> / <see cref="SkipReason"/>.
    /// </summary>
    public string Describe() =>
        SkipReason is { Length: > 0 } reason
            ? ConductorMessages.Text("lane.git.identity#skipped",
                ("reason", reason))
            : WrittenKeys.Count > 0
                ? ConductorMessages.Text("lane.git.identity#written",
                    ("name", Name), ("email", Email),
                    ("keys", string.Join(", ", WrittenKeys)))
                : ConductorMessages.Text("lane.git.identity#in.place",
                    ("name", Name), ("email", Email));
}
