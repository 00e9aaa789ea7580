/*
 * Checks the commits a lane carries beyond HEAD before a turn is accepted, and throws a rejection
 * that groups every problem found. RequireOwnAncestryAsync lists the range with git and sorts each
 * commit into one of four kinds: the turn's own phase, another phase's owner, a merge that only
 * brings in HEAD content, or unattributed. IsTargetSyncMergeAsync tests the merges through git
 * merge-base. ReadOwnerAsync asks the task server about each foreign owner, and
 * TurnAcceptance.Resolve turns that answer into a verdict. Passed sync merges add a warning to the
 * caller's list.
 */
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Commits;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>Requires the lane's commits beyond HEAD to belong to the turn's own phase or to be merges that sync the target.</summary>
internal sealed class TurnAncestorGate(ITaskServerClient taskServer, Func<IReadOnlyList<string>, string, CancellationToken, Task<ProcessResult>> runGit)
{
    internal async Task RequireOwnAncestryAsync(string taskRef, int taskNumber, int phaseNumber, string laneCommit, string repoPath, List<string> warnings, CancellationToken ct)
    {
        string target = $"{taskRef} F{phaseNumber}";
        // The range HEAD..lane holds only commits reachable from the lane but not from HEAD. The
        // format puts hash, parent hashes and subject on one line, split by the 0x1F unit
        // separator.
        ProcessResult log = await runGit(["log", "--topo-order", "--format=%H%x1f%P%x1f%s", $"HEAD..{laneCommit}"], repoPath, ct);
        // A null from ParseLog is treated the same as a failed git run.
        IReadOnlyList<LaneCommit>? commits = log.Success ? LaneCommit.ParseLog(log.Stdout) : null;
        if (commits is null)
            throw ConductorException.Instrument("turn.accept.ancestor.unreadable", ConductorMessages.Text("turn.accept.ancestor.unreadable#range", ("target", target), ("commit", laneCommit), ("exitCode", log.ExitCode), ("tail", TurnSessionHost.Tail(log.Stderr, log.Stdout))));
        // An empty range means the lane commit is already reachable from HEAD, and that counts as
        // a failure, not a pass.
        if (commits.Count == 0)
            throw ConductorException.Instrument("turn.accept.ancestor.unreadable", ConductorMessages.Text("turn.accept.ancestor.unreadable#range.empty", ("target", target), ("commit", laneCommit)));
        var unowned = new List<LaneCommit>();
        var owned = new Dictionary<PhaseCommitOwner, List<LaneCommit>>();
        foreach (LaneCommit commit in commits)
        {
            PhaseCommitOwner? owner = commit.Owner;
            if (owner is not null)
            {
                // Commits of the turn's own phase need no further check and are dropped here.
                if (owner.Is(taskRef, taskNumber, phaseNumber))
                    continue;
                // PhaseCommitOwner is the dictionary key, so commits of the same foreign phase
                // share one group and the task server is asked once per owner.
                if (!owned.TryGetValue(owner, out List<LaneCommit>? group))
                    owned[owner] = group = [];
                group.Add(commit);
                continue;
            }
            // An unowned merge passes only if it is a sync merge. Unowned non-merge commits and
            // other merges become unattributed findings.
            if (commit.IsMerge && await IsTargetSyncMergeAsync(commit, repoPath, target, ct))
                warnings.Add(ConductorMessages.Text("turn.warning.ancestor.sync.merge.passed", ("commit", commit.Describe())));
            else
                unowned.Add(commit);
        }
        var failedParts = new List<string>();
        var notMergedParts = new List<string>();
        foreach ((PhaseCommitOwner owner, List<LaneCommit> reachable) in owned)
        {
            (PhaseDetail? phase, bool? inList) = await ReadOwnerAsync(owner, target, ct);
            string described = string.Join("; ", reachable.Select(c => c.Describe()));
            TurnAcceptanceVerdict? verdict = TurnAcceptance.Resolve(phase, inList);
            // A null verdict means the owner's acceptance could not be proven. A non-null verdict
            // still rejects, because these commits are in the range and so are not in HEAD.
            if (verdict is null)
                failedParts.Add(ConductorMessages.Text("turn.accept.ancestor#part.finding.not.accepted", ("owner", owner), ("reason", TurnAcceptance.UnprovenReason(phase, inList)), ("commits", described)));
            else
                notMergedParts.Add(ConductorMessages.Text("turn.accept.ancestor#part.finding.not.merged", ("owner", owner), ("via", verdict.Via), ("ownerRef", owner.Ref), ("ownerPhase", owner.PhaseNumber), ("commits", described)));
        }
        if (failedParts.Count == 0 && notMergedParts.Count == 0 && unowned.Count == 0)
            return;
        var parts = new List<string>();
        parts.AddRange(failedParts);
        parts.AddRange(notMergedParts);
        if (unowned.Count > 0)
            parts.Add(ConductorMessages.Text("turn.accept.ancestor#part.finding.unattributed", ("commits", string.Join("; ", unowned.Select(c => c.Describe())))));
        string findings = string.Join(" | ", parts);
        // The exception kind is picked by precedence: not-accepted, then not-merged, then
        // unattributed. The findings text always holds every part.
        throw failedParts.Count > 0
            ? ConductorException.Rejected("turn.accept.ancestor.not.accepted", ConductorMessages.Text("turn.accept.ancestor.not.accepted", ("target", target), ("commit", laneCommit), ("count", commits.Count), ("findings", findings)))
            : notMergedParts.Count > 0
                ? ConductorException.Rejected("turn.accept.ancestor.not.merged", ConductorMessages.Text("turn.accept.ancestor.not.merged", ("target", target), ("commit", laneCommit), ("count", commits.Count), ("findings", findings)))
                : ConductorException.Rejected("turn.accept.ancestor.unattributed", ConductorMessages.Text("turn.accept.ancestor.unattributed", ("target", target), ("commit", laneCommit), ("count", commits.Count), ("findings", findings)));
    }

    private async Task<bool> IsTargetSyncMergeAsync(LaneCommit merge, string repoPath, string target, CancellationToken ct)
    {
        // The first parent is the lane's own line and is skipped. For parents [A, B, C], only B
        // and C must already be ancestors of HEAD.
        foreach (string parent in merge.Parents.Skip(1))
        {
            ProcessResult result = await runGit(["merge-base", "--is-ancestor", parent, "HEAD"], repoPath, ct);
            // For --is-ancestor, exit code 1 means "not an ancestor". Any other non-zero code is
            // an error and is thrown, not read as false.
            if (result.ExitCode == 1)
                return false;
            if (result.ExitCode != 0)
                throw ConductorException.Instrument("turn.accept.ancestor.unreadable", ConductorMessages.Text("turn.accept.ancestor.unreadable#ancestry", ("target", target), ("merge", merge.Describe()), ("parent", parent), ("exitCode", result.ExitCode), ("tail", TurnSessionHost.Tail(result.Stderr, result.Stdout))));
        }
        return true;
    }

    private async Task<(PhaseDetail? Phase, bool? InList)> ReadOwnerAsync(PhaseCommitOwner owner, string target, CancellationToken ct)
    {
        PhaseDetail? phase;
        // Only expected failures become an unreadable error. Any other exception propagates
        // unchanged.
        try { phase = await taskServer.GetPhaseAsync(owner.AddressRef, owner.PhaseNumber, ct); }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            throw ConductorException.Instrument("turn.accept.ancestor.unreadable", ConductorMessages.Text("turn.accept.ancestor.unreadable#owner", ("target", target), ("owner", owner), ("error", ex.Message)));
        }
        try
        {
            IReadOnlyList<PhaseSummary> phases = await taskServer.ListPhasesAsync(owner.AddressRef, ct);
            // The second value is null when the phase is missing from the list.
            return (phase, phases.FirstOrDefault(p => p.Number == owner.PhaseNumber)?.HasCheckpoint);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            // A failed list read lowers the result to an unknown in-list value, unlike a failed
            // phase read, which throws.
            return (phase, null);
        }
    }
}
