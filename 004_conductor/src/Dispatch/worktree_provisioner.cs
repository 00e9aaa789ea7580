/*
 * Chooses the starting commit for a lane's worktree and widens a sparse worktree to the cone that
 * a scopes file names. PickLaneBaseAsync walks the request's owners in order. For each owner it
 * prefers a pending lane commit, then weighs a held branch tip against a recorded commit using
 * ancestry checks, and falls back to the main head. Warnings go into the caller's list rather than
 * stopping the walk. SyncConeAsync checks that the tree is sparse, reads the scopes file at HEAD,
 * resolves the cone and runs git sparse-checkout add. It reports the added paths as the difference
 * between sparse listings taken before and after the add.
 */
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Commits;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

public sealed partial class WorktreeProvisioner
{
    /// <summary>Picks the commit a lane starts from, walking its owners in order: a pending lane commit wins, then the
    /// held branch tip or the recorded commit; with neither for any owner the lane starts from <paramref name="mainHead"/>.</summary>
    /// <returns>The chosen commit and the note that says where it came from.</returns>
    private async Task<(string Commit, string Source)> PickLaneBaseAsync(
        LaneBaseRequest request,
        IReadOnlyList<LaneCommit> pending,
        string mainHead,
        string worktreePath,
        List<string> warnings,
        CancellationToken ct)
    {
        // Holds are listed once, before the loop, so every owner is matched against the same
        // snapshot.
        var holds = await ListHoldsAsync(worktreePath, warnings, ct);

        for (var index = 0; index < request.Owners.Count; index++)
        {
            var owner = request.Owners[index];
            // The first owner is the target and any later owners are labelled as dependencies, so
            // each note tells which phase supplied the base.
            var label = index != 0
                ? ConductorMessages.Text("turn.note.lane.base.source#part.dependency", ("taskRef", request.TaskRef), ("phase", owner.PhaseNumber))
                : ConductorMessages.Text("turn.note.lane.base.source#part.target", ("taskRef", request.TaskRef), ("phase", owner.PhaseNumber));
            var recordedNote = ConductorMessages.Text("turn.note.lane.base.source#recorded", ("label", label));

            // A pending commit must match both the task reference and this owner's phase. The
            // first match wins and ends the walk before holds are looked at.
            var laneCommit = pending.FirstOrDefault(commit => commit.TaskRef == request.TaskRef && commit.PhaseNumber == owner.PhaseNumber);
            if (laneCommit is not null)
            {
                return (laneCommit.Sha, ConductorMessages.Text("turn.note.lane.base.source#lane", ("label", label)));
            }

            var hold = holds.FirstOrDefault(candidate => candidate.Owner.Is(request.TaskRef, request.TaskNumber, owner.PhaseNumber));
            var holdNote = hold is not null
                ? ConductorMessages.Text("turn.note.lane.base.source#hold", ("label", label), ("branch", hold.Owner.HoldBranch))
                : null;
            // held stays null when no hold belongs to this owner.
            var held = hold is null
                ? null
                : await OutsideMainAsync(hold.Tip, holdNote, mainHead, worktreePath, warnings, ct);
            var recorded = await ProvisionedFromSourceAsync(owner.RecordedCommit, label, mainHead, worktreePath, warnings, ct);

            // With neither a held nor a recorded candidate, the walk moves on to the next owner.
            // If every owner falls through, the main head is used after the loop.
            if (held is null && recorded is null)
            {
                continue;
            }

            if (recorded is null)
            {
                return (held!, holdNote!);
            }

            // SHAs are compared case-insensitively, so a hold tip equal to the recorded commit in
            // other letter case still yields the recorded note.
            if (held is null || string.Equals(held, recorded, StringComparison.OrdinalIgnoreCase))
            {
                return (recorded, recordedNote);
            }

            // When the recorded commit is an ancestor of the hold tip, the hold holds all recorded
            // work and more, so its tip is taken. For example, with recorded A and hold A then B,
            // the base is B.
            if (await IsAncestorAsync(recorded, held, worktreePath, ct))
            {
                return (held, ConductorMessages.Text("turn.note.lane.base.source#hold.contains", ("label", label), ("branch", hold!.Owner.HoldBranch)));
            }

            // If the held tip is an ancestor of the recorded commit, the recorded one is newer and
            // is chosen quietly. If neither contains the other, a warning with shortened SHAs is
            // added and the recorded commit still wins.
            if (!await IsAncestorAsync(held, recorded, worktreePath, ct))
            {
                warnings.Add(ConductorMessages.Text(
                    "turn.warning.lane.base.hold.diverged",
                    ("label", label),
                    ("branch", hold!.Owner.HoldBranch),
                    ("held", Short(held)),
                    ("recorded", Short(recorded))));
            }

            return (recorded, recordedNote);
        }

        return (mainHead, ConductorMessages.Text("turn.note.lane.base.source#main"));
    }

    /// <summary>Widens <paramref name="worktreePath"/>'s sparse checkout to the cone the scopes file at <c>HEAD</c>
    /// resolves for <paramref name="scope"/>. A tree that is not sparse, or a cone with an absence, is left as it is.</summary>
    public async Task<ConeSyncResult> SyncConeAsync(
        string worktreePath,
        string app,
        string scope,
        PhaseArea? area,
        CancellationToken cancellationToken = default)
    {
        // A tree that is not sparse is left untouched, with empty added and listed paths, though
        // the scope is still resolved for the result.
        if (!await IsSparseAsync(worktreePath, cancellationToken))
        {
            return new ConeSyncResult(
                worktreePath,
                app,
                WorktreeScopesFile.ResolveConeScope(scope),
                [],
                [],
                ConductorMessages.Text("worktree.cone.sync.noop#not.sparse"),
                area?.Describe());
        }

        var scopesFile = _options.Value.Worktree.ScopesFile;
        var reading = await WorktreeScopesFile.ReadAtHeadAsync(_git, worktreePath, scopesFile, cancellationToken);

        // A read failure throws. A scopes file that is simply absent at HEAD gives a null File and
        // becomes an absence instead.
        if (reading.Failure is { } failure)
        {
            throw ConductorException.Instrument(
                ScopesUnreadableCode,
                ConductorMessages.Text(ScopesUnreadableCode, ("file", scopesFile), ("path", worktreePath), ("failure", failure)),
                null,
                null);
        }

        var resolution = reading.File is null
            ? new ConeResolution(
                WorktreeScopesFile.ResolveConeScope(scope),
                Array.Empty<string>(),
                ConductorMessages.Text("worktree.cone.absence#no.manifest", ("file", scopesFile)),
                false)
            : ResolveCone(reading.File, $"{worktreePath}@HEAD:{scopesFile}", scope, area);

        // The listing is taken before the absence check, so an absence result still reports the
        // current cone.
        var before = await SparseListAsync(worktreePath, cancellationToken);

        if (resolution.Absence is { } absence)
        {
            return new ConeSyncResult(
                worktreePath,
                app,
                resolution.Scope,
                [],
                before,
                ConductorMessages.Text("worktree.cone.sync.noop#absence", ("absence", absence)),
                area?.Describe());
        }

        // sparse-checkout add only appends patterns and never narrows the existing cone.
        string[] arguments = ["sparse-checkout", "add", .. resolution.Paths];
        var result = await _git.RunAsync("git", arguments, worktreePath, null, null, null, cancellationToken);

        if (!result.Success)
        {
            throw ConductorException.Instrument(
                "worktree.sparse.failed",
                ConductorMessages.Text(
                    "worktree.sparse.failed#add",
                    ("exitCode", result.ExitCode),
                    ("path", worktreePath),
                    ("stderr", result.Stderr.Trim())),
                null,
                SparseStep("add", result, worktreePath));
        }

        // Except with ordinal comparison leaves only entries that are new since the earlier
        // listing.
        var after = await SparseListAsync(worktreePath, cancellationToken);

        return new ConeSyncResult(
            worktreePath,
            app,
            resolution.Scope,
            after.Except(before, StringComparer.Ordinal).ToList(),
            after,
            null,
            area?.Describe());
    }
}
