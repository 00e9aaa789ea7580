/*
 * Checks a lane's base against its origin and puts a worktree back on its lane branch, returning
 * notes and warnings as message texts. MeasureOriginAsync turns a BaseOrigin measurement into a
 * LaneBaseResult: note-keyed texts go in its first list and warning-keyed texts in its second. Any
 * outcome it does not accept becomes a Conflict exception. ReattachLaneBranchAsync and
 * ProvisionedFromSourceAsync run git through the shared runner in the worktree directory.
 */
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
namespace PriroTec.Conductor.Dispatch;
public sealed partial class WorktreeProvisioner
{
    public async Task<LaneBaseResult> MeasureOriginAsync(
        string repoPath, CancellationToken ct)
    {
        var origin = await BaseOrigin.MeasureAsync(repoPath, null, ct);
        // Built once because both the Level and FastForwarded cases report the same fetch
        // measurement.
        var fetch = ConductorMessages.Text(
            "turn.note.lane.base.origin#measured",
            ("branch", origin.Branch), ("behind", origin.Behind),
            ("ahead", origin.Ahead), ("ms", origin.FetchMs));
        // Any outcome not listed here throws. Ahead above zero picks the diverged text, so behind
        // 3 and ahead 2 reports divergence, while behind 3 and ahead 0 reports only being behind.
        return origin.Outcome switch
        {
            OriginSyncOutcome.NoRemote => new LaneBaseResult([
                ConductorMessages.Text(
                    "turn.note.lane.base.origin#no.remote",
                    ("branch", origin.Branch))], []),
            OriginSyncOutcome.Unmeasured => new LaneBaseResult([], [
                ConductorMessages.Text(
                    "turn.warning.lane.base.origin.unmeasured",
                    ("reason", origin.Reason))]),
            OriginSyncOutcome.Level => new LaneBaseResult([fetch], []),
            OriginSyncOutcome.FastForwarded => new LaneBaseResult([
                fetch,
                ConductorMessages.Text(
                    "turn.note.lane.base.origin#fast.forwarded",
                    ("branch", origin.Branch), ("behind", origin.Behind))], []),
            _ => throw ConductorException.Conflict(
                "turn.lane.base.behind",
                origin.Ahead > 0
                    ? ConductorMessages.Text("turn.lane.base.behind#diverged",
                        ("branch", origin.Branch), ("path", repoPath),
                        ("behind", origin.Behind), ("ahead", origin.Ahead),
                        ("blocker", origin.Reason))
                    : ConductorMessages.Text("turn.lane.base.behind",
                        ("branch", origin.Branch), ("path", repoPath),
                        ("behind", origin.Behind), ("blocker", origin.Reason)))
        };
    }

    private async Task<(string Head, string Note)> ReattachLaneBranchAsync(
        LaneBaseRequest request, string worktreePath, string detachedHead,
        CancellationToken ct)
    {
        var branch = request.LaneBranch;
        // Matches both null and empty, so a detached HEAD with no lane branch is rejected before
        // git is run.
        if (branch is not { Length: > 0 })
            throw ConductorException.Rejected(
                "turn.lane.base.detached",
                ConductorMessages.Text("turn.lane.base.detached",
                    ("worktree", worktreePath), ("head", Short(detachedHead))));
        // Any pending change blocks the switch. The change listing is appended on its own line
        // after the message.
        var pending = await PendingChangesAsync(worktreePath, ct);
        if (pending.Length > 0) throw ConductorException.Conflict(
            "turn.lane.base.dirty",
            ConductorMessages.Text("turn.lane.base.dirty#reattach",
                ("worktree", worktreePath), ("head", Short(detachedHead)),
                ("branch", branch)) + Environment.NewLine + pending);
        // On failure, the exit code and trimmed stderr go into the exception so the cause is kept.
        var switched = await runner.RunAsync("git", ["switch", branch], worktreePath, ct: ct);
        if (!switched.Success)
            throw ConductorException.Instrument(
                "turn.lane.base.failed",
                ConductorMessages.Text("turn.lane.base.failed#reattach",
                    ("worktree", worktreePath),
                    ("branch", branch),
                    ("exitCode", switched.ExitCode),
                    ("stderr", switched.Stderr.Trim())));
        // HEAD is read again after the switch, so the returned head is the branch tip rather than
        // the detached commit.
        var head = await HeadAsync(worktreePath, ct) ?? throw ConductorException.Instrument(
            "turn.lane.base.failed",
            ConductorMessages.Text("turn.lane.base.failed#reattach.head",
                ("worktree", worktreePath), ("branch", branch)));
        return (head, ConductorMessages.Text(
            "turn.note.lane.base#reattached",
            ("from", Short(detachedHead)), ("branch", branch), ("head", Short(head))));
    }

    private async Task<string?> ProvisionedFromSourceAsync(
        string? recordedCommit, string label, string mainHead,
        string worktreePath, List<string> warnings, CancellationToken ct)
    {
        // Null and whitespace-only values both trim to empty and return null without running git.
        var recorded = (recordedCommit ?? string.Empty).Trim();
        if (recorded.Length == 0) return null;
        // The ^{commit} suffix makes git resolve the value to a commit, so a ref that names no
        // commit fails verification.
        var resolved = await runner.RunAsync("git", [
            "rev-parse", "--verify", "--quiet", recorded + "^{commit}"
        ], worktreePath, ct: ct);
        var sha = resolved.Stdout.Trim();
        // An unresolvable recorded value only adds a warning and returns null, so provisioning can
        // go on.
        if (!resolved.Success || sha.Length == 0)
        {
            warnings.Add(ConductorMessages.Text(
                "turn.warning.lane.base.recorded.unresolved",
                ("label", label), ("recorded", recorded)));
            return null;
        }
        // The resolved SHA and a label note are handed on for comparison with the main head.
        return await OutsideMainAsync(sha,
            ConductorMessages.Text("turn.note.lane.base.source#recorded", ("label", label)),
            mainHead, worktreePath, warnings, ct);
    }
}
