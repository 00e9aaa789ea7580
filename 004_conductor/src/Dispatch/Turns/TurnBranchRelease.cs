/*
 * Settles a turn's leftover git branches: one ref listing feeds both the hold/evidence branches
 * and the archives already present. Each branch's owner phase is looked up once, from the accepted
 * row for the turn's own phase and from the task server for any other. Releasable branches are
 * deleted when merged into HEAD; unmerged holds are then checked against the owner's recorded
 * commit and either kept or archived and force-deleted. Branches of the accepted phase get their
 * own warnings, while leftovers of other owners are only counted in a Lingering tally that becomes
 * one summary warning at the end.
 */
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Commits;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Settles the per-phase hold and evidence branches when a turn ends. A
/// branch already merged into <c>HEAD</c> is deleted. An unmerged evidence
/// branch is kept. An unmerged hold of an abandoned owner is archived under
/// <c>refs/conductor/abandoned/</c> and then force-deleted. An unmerged hold
/// of a done owner is kept while it contains the owner's recorded commit, and
/// is archived and deleted when it does not. Branches whose owner could not
/// be read stay, and every leftover is summarised as a warning.
/// </summary>
internal sealed class TurnBranchRelease
{
    /// <summary>
    /// Stripped from listed ref names so that branch names match what PhaseCommitOwner parses and
    /// what `git branch` takes.
    /// </summary>
    private const string HeadsPrefix = "refs/heads/";

    /// <summary>Ref prefix under which released holds are archived.</summary>
    public const string ArchivePrefix = "refs/conductor/abandoned/";

    /// <summary>
    /// Used only for owners other than the turn's own phase, whose row is passed in to
    /// ReleaseAsync.
    /// </summary>
    private readonly ITaskServerClient taskServer;
    /// <summary>
    /// Every git call goes through this delegate with the repository directory, so exit codes and
    /// output are whatever it returns.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, string, CancellationToken, Task<ProcessResult>> runGit;

    /// <param name="runGit">Runs <c>git</c> with the given arguments in a
    /// repository directory and returns the process result.</param>
    public TurnBranchRelease(ITaskServerClient taskServer, Func<IReadOnlyList<string>, string, CancellationToken, Task<ProcessResult>> runGit)
    {
        this.taskServer = taskServer;
        this.runGit = runGit;
    }

    public static bool IsTerminal(string status) => PhaseTerminalStatuses.IsTerminal(status);

    public static bool IsAbandoned(string status) => PhaseTerminalStatuses.IsAbandoned(status);

    /// <summary>
    /// Evidence branches are never archived or force-deleted; only holds go through the
    /// done/abandoned judgment.
    /// </summary>
    private enum BranchKind
    {
        Hold,
        Evidence,
    }

    /// <summary>One conductor-owned reference still in the main repo.</summary>
    private sealed record PhaseBranch(string Name, string Tip, BranchKind Kind, PhaseCommitOwner Owner);

    /// <summary>
    /// Everything the release judgment needs about one owner: its status,
    /// whether it is the turn's own accepted phase, a read failure, and its
    /// recorded commit.
    /// </summary>
    private sealed record OwnerState(string? Status, bool AcceptedNow, string? Failure, string? Commit = null)
    {
        /// <summary>True when the owner was read and is either the accepted phase or terminal.</summary>
        public bool Releasable => Failure is null && (AcceptedNow || TurnBranchRelease.IsTerminal(Status));

        /// <summary>True when the owner was read and its status is abandoned.</summary>
        public bool Abandoned => Failure is null && TurnBranchRelease.IsAbandoned(Status);
    }

    /// <summary>What lingering branches the turn report warns about.</summary>
    private sealed class Lingering
    {
        /// <summary>
        /// These four counts grow only for owners other than the accepted phase; the accepted
        /// phase's cases get a warning of their own instead.
        /// </summary>
        public int Evidence { get; set; }
        public int DoneHolds { get; set; }
        public int UnmergedAcceptedHolds { get; set; }
        public int UnmeasuredHolds { get; set; }
        public int Unread { get; set; }
        /// <summary>
        /// Only the first unread owner's error is kept, so a summary for several unread owners
        /// shows one example.
        /// </summary>
        public string? FirstFailure { get; set; }
        /// <summary>
        /// Set once after the pass to the total number of archive refs, both those found in the
        /// listing and those created during the pass.
        /// </summary>
        public int Archives { get; set; }

        /// <summary>The summary warning, or null when nothing lingers.</summary>
        public string? Summary()
        {
            // Parts are added in a fixed order and joined with "; ", so the summary reads the same
            // for the same counts.
            var parts = new List<string>();
            if (Evidence > 0)
            {
                parts.Add(ConductorMessages.Text("turn.warning.branch.lingering#part.evidence", ("count", Evidence)));
            }

            if (DoneHolds > 0)
            {
                parts.Add(ConductorMessages.Text("turn.warning.branch.lingering#part.done.holds", ("count", DoneHolds)));
            }

            if (UnmergedAcceptedHolds > 0)
            {
                parts.Add(ConductorMessages.Text("turn.warning.branch.lingering#part.unmerged.accepted", ("count", UnmergedAcceptedHolds)));
            }

            if (UnmeasuredHolds > 0)
            {
                parts.Add(ConductorMessages.Text("turn.warning.branch.lingering#part.unmeasured", ("count", UnmeasuredHolds)));
            }

            if (Unread > 0)
            {
                parts.Add(ConductorMessages.Text("turn.warning.branch.lingering#part.unread", ("count", Unread), ("failure", FirstFailure)));
            }

            if (Archives > 0)
            {
                parts.Add(ConductorMessages.Text(
                    "turn.warning.branch.lingering#part.archived",
                    ("count", Archives), ("archivePrefix", ArchivePrefix)));
            }

            // Null when every count is zero, so ReleaseAsync adds no warning for a clean turn.
            return parts.Count == 0
                ? null
                : ConductorMessages.Text(
                    "turn.warning.branch.lingering",
                    ("parts", string.Join("; ", parts)), ("holdPrefix", "conductor/hold/"), ("evidencePrefix", "evidence/"));
        }
    }

    /// <summary>
    /// Releases or archives phase-branch references whose owners are accepted
    /// or terminal; warns about leftovers.
    /// </summary>
    /// <param name="accepted">The turn's own phase row as returned by the
    /// task server, used instead of re-reading that owner.</param>
    /// <param name="taskRef">The workflow's task reference, which owner ids carry.</param>
    public async Task ReleaseAsync(PhaseDetail accepted, string taskRef, int taskNumber, int phaseNumber, string repoPath, List<string> warnings, CancellationToken ct)
    {
        // One listing covers holds, evidence and archives, so archive names can be checked for
        // reuse without extra git calls.
        var listed = await runGit(["for-each-ref", "--format=%(refname) %(objectname)", "refs/heads/conductor/hold/", "refs/heads/evidence/", ArchivePrefix], repoPath, ct);
        // If listing fails, nothing is deleted or archived and only the failure is reported.
        if (!listed.Success)
        {
            warnings.Add(ConductorMessages.Text(
                "turn.warning.branch.list.failed",
                ("exitCode", listed.ExitCode), ("output", TurnSessionHost.Tail(listed.Stderr, listed.Stdout))));
            return;
        }

        // Caches each owner's state so an owner with both a hold and an evidence branch is read
        // from the task server only once.
        var states = new Dictionary<PhaseCommitOwner, OwnerState>();
        var lingering = new Lingering();
        // Archives come from the same output; Parse skips them because they lie outside
        // refs/heads/.
        var archives = ParseArchives(listed.Stdout);
        foreach (var branch in Parse(listed.Stdout))
        {
            if (!states.TryGetValue(branch.Owner, out var state))
            {
                // The turn's own phase uses the accepted row and is flagged AcceptedNow, which
                // makes it releasable even when its status is not terminal.
                state = branch.Owner.Is(taskRef, taskNumber, phaseNumber)
                    ? new OwnerState(accepted.Status, AcceptedNow: true, Failure: null, accepted.GitCommit)
                    : await ReadOwnerAsync(branch.Owner, ct);
                states[branch.Owner] = state;
            }

            // An owner that could not be read leaves all its branches in place and is only
            // counted.
            if (state.Failure is not null)
            {
                lingering.Unread++;
                lingering.FirstFailure ??= $"{branch.Owner}: {state.Failure}";
                continue;
            }

            // Branches of owners that are read but neither accepted nor terminal are skipped
            // without any warning or count.
            if (state.Releasable)
            {
                await ReleaseOneAsync(branch, state, repoPath, warnings, lingering, archives, ct);
            }
        }

        // Counts every archive ref, so archives left by earlier turns keep appearing in the
        // summary.
        lingering.Archives = archives.Count;
        if (lingering.Summary() is { } summary)
        {
            warnings.Add(summary);
        }
    }

    /// <summary>Reads <c>refs/conductor/abandoned/&lt;phase&gt; &lt;sha&gt;</c>.</summary>
    private static Dictionary<string, string> ParseArchives(string stdout)
    {
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only lines with exactly a ref name and an object id under the archive prefix are
            // kept; a repeated name keeps the last id.
            if (parts.Length == 2 && parts[0].StartsWith(ArchivePrefix, StringComparison.Ordinal))
            {
                found[parts[0]] = parts[1];
            }
        }

        return found;
    }

    /// <summary>Reads <c>refs/heads/conductor/hold/&lt;phase&gt; &lt;sha&gt;</c>, <c>refs/heads/conductor/hold/&lt;taskRef&gt;/&lt;phase&gt; &lt;sha&gt;</c> and <c>refs/heads/evidence/&lt;taskRef&gt;/&lt;phase&gt; &lt;sha&gt;</c> lines.</summary>
    private static IEnumerable<PhaseBranch> Parse(string stdout)
    {
        foreach (var line in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Lines outside refs/heads/, which includes the archive refs, and malformed lines are
            // ignored.
            if (parts.Length != 2 || !parts[0].StartsWith(HeadsPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            var name = parts[0][HeadsPrefix.Length..];
            // Hold parsing is tried before evidence parsing; a name that matches neither yields
            // nothing and is left untouched.
            if (PhaseCommitOwner.ParseHold(name) is { } hold)
            {
                yield return new PhaseBranch(name, parts[1], BranchKind.Hold, hold);
            }
            else if (PhaseCommitOwner.ParseEvidence(name) is { } evidence)
            {
                yield return new PhaseBranch(name, parts[1], BranchKind.Evidence, evidence);
            }
        }
    }

    /// <summary>
    /// Asks the task server about one owner. An expected failure is kept as
    /// the owner's failure so its branches stay.
    /// </summary>
    private async Task<OwnerState> ReadOwnerAsync(PhaseCommitOwner owner, CancellationToken ct)
    {
        try
        {
            var row = await taskServer.GetPhaseAsync(owner.AddressRef, owner.PhaseNumber, ct);
            return new OwnerState(row.Status, AcceptedNow: false, Failure: null, row.GitCommit);
        }
        catch (Exception exception) when (ExpectedFailures.IsExpected(exception))
        {
            // Only failures that ExpectedFailures accepts become an OwnerState failure; any other
            // exception escapes and ends the whole release pass.
            return new OwnerState(null, AcceptedNow: false, Failure: exception.Message);
        }
    }

    private async Task ReleaseOneAsync(PhaseBranch branch, OwnerState state, string repoPath, List<string> warnings, Lingering lingering, Dictionary<string, string> archives, CancellationToken ct)
    {
        var tip = Short(branch.Tip);
        // git merge-base --is-ancestor exits 0 when the tip is reachable from HEAD, 1 when it is
        // not, and with another code on error.
        var merged = await runGit(["merge-base", "--is-ancestor", branch.Tip, "HEAD"], repoPath, ct);
        if (merged.ExitCode == 0)
        {
            // The non-forcing delete is used because the tip is already in HEAD; if git refuses or
            // fails, the branch stays and only a warning is added.
            var deleted = await runGit(["branch", "-d", branch.Name], repoPath, ct);
            if (!deleted.Success)
            {
                warnings.Add(ConductorMessages.Text(
                    "turn.warning.branch.delete.failed",
                    ("branch", branch.Name), ("tip", tip), ("output", TurnSessionHost.Tail(deleted.Stderr, deleted.Stdout))));
            }

            return;
        }

        // An ancestry check that errors leaves the branch and warns, for any owner, without
        // touching the Lingering counts.
        if (merged.ExitCode != 1)
        {
            warnings.Add(ConductorMessages.Text(
                "turn.warning.branch.ancestry.unmeasured",
                ("branch", branch.Name), ("tip", tip), ("exitCode", merged.ExitCode), ("output", TurnSessionHost.Tail(merged.Stderr, merged.Stdout))));
            return;
        }

        // An unmerged evidence branch is always kept, with a warning for the accepted phase and a
        // count for any other owner.
        if (branch.Kind == BranchKind.Evidence)
        {
            if (state.AcceptedNow)
            {
                warnings.Add(ConductorMessages.Text(
                    "turn.warning.branch.evidence.kept",
                    ("branch", branch.Name), ("tip", tip), ("owner", branch.Owner)));
            }
            else
            {
                lingering.Evidence++;
            }

            return;
        }

        // A hold whose owner is not abandoned (done, or accepted but not terminal) is judged
        // against its recorded commit instead.
        if (!state.Abandoned)
        {
            await ReleaseDoneHoldAsync(branch, state, repoPath, warnings, lingering, archives, ct);
            return;
        }

        // An abandoned owner's unmerged hold must be archived first; when archiving fails, the
        // hold is kept so its commits stay reachable.
        var archiveRef = await ArchiveAsync(branch, state, repoPath, warnings, archives, ct);
        if (archiveRef is null)
        {
            return;
        }

        // Force delete is needed because the hold is not merged into HEAD; the archive ref keeps
        // its tip reachable either way.
        var deletedHold = await runGit(["branch", "-D", branch.Name], repoPath, ct);
        warnings.Add(deletedHold.Success
            ? ConductorMessages.Text(
                "turn.warning.branch.hold.abandoned#deleted",
                ("branch", branch.Name), ("tip", tip), ("owner", branch.Owner), ("status", state.Status), ("archive", archiveRef))
            : ConductorMessages.Text(
                "turn.warning.branch.hold.abandoned#delete.failed",
                ("branch", branch.Name),
                ("tip", tip),
                ("output", TurnSessionHost.Tail(deletedHold.Stderr, deletedHold.Stdout)),
                ("owner", branch.Owner),
                ("status", state.Status)));
    }

    private async Task ReleaseDoneHoldAsync(PhaseBranch branch, OwnerState state, string repoPath, List<string> warnings, Lingering lingering, Dictionary<string, string> archives, CancellationToken ct)
    {
        var tip = Short(branch.Tip);
        // A missing or blank recorded commit cannot be compared, so the hold is reported as
        // unmeasured and kept.
        var commit = state.Commit?.Trim();
        if (string.IsNullOrEmpty(commit))
        {
            var reason = ConductorMessages.Text("turn.warning.branch.hold.unmeasured#part.commit.empty");
            ReportUnmeasured(reason);
            return;
        }

        // The commit is checked to be a hex id before it is passed to git as an argument.
        if (!IsCommitId(commit))
        {
            var reason = ConductorMessages.Text(
                "turn.warning.branch.hold.unmeasured#part.commit.invalid",
                ("commit", commit));
            ReportUnmeasured(reason);
            return;
        }

        // The question here is the reverse of the HEAD check: whether the hold still contains the
        // owner's recorded commit.
        var result = await runGit(["merge-base", "--is-ancestor", commit, branch.Tip], repoPath, ct);
        if (result.ExitCode == 0)
        {
            // Because the commit may be abbreviated, a prefix match means the tip is that commit;
            // for example, commit 1a2b3c4d and tip 1a2b3c4d9e… land here, while any other tip is
            // ahead of it.
            if (branch.Tip.StartsWith(commit, StringComparison.OrdinalIgnoreCase))
            {
                if (state.AcceptedNow)
                {
                    warnings.Add(ConductorMessages.Text(
                        "turn.warning.branch.hold.kept#at.commit",
                        ("branch", branch.Name), ("tip", tip), ("owner", branch.Owner), ("status", state.Status)));
                }
                else
                {
                    lingering.UnmergedAcceptedHolds++;
                }
            }
            else
            {
                if (state.AcceptedNow)
                {
                    warnings.Add(ConductorMessages.Text(
                        "turn.warning.branch.hold.kept#ahead",
                        ("branch", branch.Name), ("tip", tip), ("owner", branch.Owner), ("status", state.Status)));
                }
                else
                {
                    lingering.DoneHolds++;
                }
            }

            return;
        }

        // Exit 1 means the hold no longer contains the recorded commit, so it is archived and then
        // force-deleted as superseded.
        if (result.ExitCode == 1)
        {
            var archiveRef = await ArchiveAsync(branch, state, repoPath, warnings, archives, ct);
            if (archiveRef is not null)
            {
                var deleted = await runGit(["branch", "-D", branch.Name], repoPath, ct);
                warnings.Add(deleted.Success
                    ? ConductorMessages.Text(
                        "turn.warning.branch.hold.superseded#deleted",
                        ("branch", branch.Name), ("tip", tip), ("owner", branch.Owner), ("status", state.Status), ("commit", Short(commit)), ("archive", archiveRef))
                    : ConductorMessages.Text(
                        "turn.warning.branch.hold.superseded#delete.failed",
                        ("branch", branch.Name), ("tip", tip), ("output", TurnSessionHost.Tail(deleted.Stderr, deleted.Stdout)), ("owner", branch.Owner), ("status", state.Status), ("commit", Short(commit))));
            }

            return;
        }

        // Any other exit code is an ancestry error, so the hold is kept and reported as
        // unmeasured.
        var unmeasuredReason = ConductorMessages.Text(
            "turn.warning.branch.hold.unmeasured#part.ancestry",
            ("commit", Short(commit)), ("exitCode", result.ExitCode), ("output", TurnSessionHost.Tail(result.Stderr, result.Stdout)));
        ReportUnmeasured(unmeasuredReason);

        // Shared by all three unmeasured cases: the accepted phase gets a detailed warning, any
        // other owner only adds to UnmeasuredHolds.
        void ReportUnmeasured(string reason)
        {
            if (state.AcceptedNow)
            {
                warnings.Add(ConductorMessages.Text(
                    "turn.warning.branch.hold.unmeasured",
                    ("branch", branch.Name), ("tip", tip), ("owner", branch.Owner), ("status", state.Status), ("reason", reason)));
            }
            else
            {
                lingering.UnmeasuredHolds++;
            }
        }
    }

    private async Task<string?> ArchiveAsync(PhaseBranch branch, OwnerState state, string repoPath, List<string> warnings, Dictionary<string, string> archives, CancellationToken ct)
    {
        // Drops the "conductor/hold/" part of the branch name, so conductor/hold/T/2 is archived
        // as refs/conductor/abandoned/T/2.
        var archiveRef = ArchivePrefix + branch.Name["conductor/hold/".Length..];
        string? output = null;
        // The plain name is tried first, then the name with a 10-character tip suffix, so a
        // different earlier archive under the plain name does not block this one.
        foreach (var candidate in new[] { archiveRef, $"{archiveRef}-{Short(branch.Tip)}" })
        {
            if (archives.TryGetValue(candidate, out var existing))
            {
                // An existing archive with the same tip is reused, so running the release again
                // for the same hold creates no second ref.
                if (string.Equals(existing, branch.Tip, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }

                continue;
            }

            // An empty old value makes git update-ref create the ref only when it does not already
            // exist.
            var created = await runGit(["update-ref", candidate, branch.Tip, ""], repoPath, ct);
            if (created.Success)
            {
                // Recording the new ref lets later branches in the same pass see it and includes
                // it in the archive count.
                archives[candidate] = branch.Tip;
                return candidate;
            }

            // A failed create stops the search and reports that candidate with git's output
            // instead of trying the next name.
            archiveRef = candidate;
            output = TurnSessionHost.Tail(created.Stderr, created.Stdout);
            break;
        }

        // Output is still null only when both names already exist with other tips; the warning
        // then names the plain candidate as taken.
        warnings.Add(ConductorMessages.Text(
            "turn.warning.branch.hold.archive.failed",
            ("branch", branch.Name),
            ("tip", Short(branch.Tip)),
            ("archive", archiveRef),
            ("output", output ?? ConductorMessages.Text("turn.warning.branch.hold.archive.failed#part.name.taken")),
            ("owner", branch.Owner),
            ("status", state.Status)));
        // Null tells both callers to skip the force delete, so the hold stays.
        return null;
    }

    /// <summary>True for a hex object id of 4 to 64 digits (case-insensitive).</summary>
    private static bool IsCommitId(string value)
        => value.Length is >= 4 and <= 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Takes at most the first 10 characters; a shorter value such as "abc" comes back whole.
    /// </summary>
    private static string Short(string sha)
        => sha.Substring(0, Math.Min(10, sha.Length));
}
