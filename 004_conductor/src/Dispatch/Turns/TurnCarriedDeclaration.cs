using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Commits;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Carries an accepted phase's recorded commit onto a later phase and records the resolution in the turn ledger.
/// A later phase declares that the work its accepted predecessor left in the lane is folded into its own commit.
///
/// <para>
/// The carried phase must be accepted and must have a recorded commit that resolves in the lane and is an
/// ancestor of <c>HEAD</c>. The declaring commit's changes must already be present in that carrier commit
/// (<c>merge-tree --write-tree</c> yields the carrier's own tree), and must not already be present at the
/// range base — the first first-parent ancestor of the carrier that the carried phase does not own.
/// </para>
/// </summary>
internal sealed class TurnCarriedDeclaration
{
    private readonly ITaskServerClient _taskServer;
    private readonly Func<IReadOnlyList<string>, string, CancellationToken, Task<ProcessResult>> _runGit;
    private readonly ITurnLedger _ledger;
    private readonly TimeProvider _clock;
    // The number of first-parent commits the range walk reads back from the carrier commit.
    private const int RangeWindow = 500;

    public TurnCarriedDeclaration(
        ITaskServerClient taskServer,
        Func<IReadOnlyList<string>, string, CancellationToken, Task<ProcessResult>> runGit,
        ITurnLedger ledger,
        TimeProvider clock)
    {
        _taskServer = taskServer;
        _runGit = runGit;
        _ledger = ledger;
        _clock = clock;
    }

    /// <summary>
    /// <paramref name="commit"/> — this phase's own recorded commit — is what folds the carried phase's work into
    /// the lane. Returns the declared resolution.
    /// </summary>
    /// <exception cref="ConductorException">
    /// <c>turn.accept.carried.*</c> — a named rejection (carried phase not accepted, no commit on record, the
    /// commit is not found or not on the branch, the work is not contained or was already there before the
    /// range, or a resolution is already recorded), or <c>turn.accept.carried.unmeasured</c> when a git probe
    /// could not measure.
    /// </exception>
    public async Task<PhaseResolution> DeclareAsync(
        string project,
        string taskRef,
        int taskNumber,
        int phaseNumber,
        string commit,
        int carryingPhase,
        string repoPath,
        string targetBranch,
        CancellationToken ct)
    {
        // A phase must never "carry" itself — that would resolve its own commit against itself, trivially true.
        if (carryingPhase == phaseNumber)
        {
            throw ConductorException.Rejected(
                "turn.accept.carried.self",
                ConductorMessages.Text("turn.accept.carried.self", ("taskRef", taskRef), ("phaseNumber", phaseNumber)));
        }

        // Choose the commit to carry, and prove it exists and is on the branch.
        var carrierCommit = await AcceptedCarrierCommitAsync(
            taskRef, taskNumber, phaseNumber, carryingPhase, repoPath, targetBranch, ct);

        // A resolution already recorded for this carried phase is never overwritten.
        var existing = _ledger.FindResolution(taskNumber, carryingPhase);
        if (existing is not null)
        {
            throw LedgerBound(taskRef, carryingPhase, existing.OriginalPhase);
        }

        // The containment test: merge this commit into the carrier commit's tree and compare against the
        // carrier's own tree. Value-equal trees ⇒ the carried work already holds everything this commit adds.
        var merge = await MergeIntoAsync(carrierCommit, commit, repoPath, ct);
        if (merge.Failure is not null)
        {
            throw Unmeasured(taskRef, phaseNumber, carryingPhase, merge.Failure);
        }
        if (!merge.Contained)
        {
            throw ConductorException.Rejected(
                "turn.accept.carried.not.contained",
                ConductorMessages.Text(
                    "turn.accept.carried.not.contained",
                    ("taskRef", taskRef),
                    ("phaseNumber", phaseNumber),
                    ("commit", Short(commit)),
                    ("carrier", Short(carrierCommit)),
                    ("carrying", carryingPhase),
                    ("how", merge.Conflicts.Count <= 0
                        ? ConductorMessages.Text("turn.accept.carried.not.contained#part.adds")
                        : ConductorMessages.Text(
                            "turn.accept.carried.not.contained#part.conflicts",
                            ("files", string.Join(", ", merge.Conflicts))))));
        }

        // The same work already present before the carried phase's range is not the carried phase's work.
        var rangeBase = await RangeBaseAsync(taskRef, taskNumber, phaseNumber, carryingPhase, carrierCommit, repoPath, ct);
        var before = await MergeIntoAsync(rangeBase, commit, repoPath, ct);
        if (before.Failure is not null)
        {
            throw Unmeasured(taskRef, phaseNumber, carryingPhase, before.Failure);
        }
        if (before.Contained)
        {
            throw ConductorException.Rejected(
                "turn.accept.carried.before",
                ConductorMessages.Text(
                    "turn.accept.carried.before",
                    ("taskRef", taskRef),
                    ("phaseNumber", phaseNumber),
                    ("carrying", carryingPhase),
                    ("base", Short(rangeBase))));
        }

        var resolvedAt = _clock.GetUtcNow();
        var resolution = new PhaseResolution(
            project,
            taskNumber,
            carryingPhase,
            phaseNumber,
            commit,
            rangeBase,
            repoPath,
            Array.Empty<string>(),
            resolvedAt,
            carrierCommit,
            resolvedAt);

        if (!_ledger.RecordCarriedResolution(resolution))
        {
            // A different resolution is already recorded for this carried phase — never overwritten.
            throw LedgerBound(taskRef, carryingPhase, _ledger.FindResolution(taskNumber, carryingPhase)?.OriginalPhase ?? phaseNumber);
        }

        return resolution;
    }

    /// <summary>
    /// The carried phase's recorded commit, resolved to a full sha, once the phase is accepted, the commit exists in
    /// <paramref name="repoPath"/>, and it is an ancestor of <c>HEAD</c>.
    /// </summary>
    private async Task<string> AcceptedCarrierCommitAsync(
        string taskRef,
        int taskNumber,
        int phaseNumber,
        int carryingPhase,
        string repoPath,
        string targetBranch,
        CancellationToken ct)
    {
        var (phase, verdict) = await TurnResolution.ReadPhaseAsync(_taskServer, taskNumber, carryingPhase, ct);
        if (TurnAcceptance.Resolve(phase, verdict) is null)
        {
            throw ConductorException.Rejected(
                "turn.accept.carried.not.accepted",
                ConductorMessages.Text(
                    "turn.accept.carried.not.accepted",
                    ("taskRef", taskRef),
                    ("carrying", carryingPhase),
                    ("phaseNumber", phaseNumber),
                    ("reason", TurnAcceptance.UnprovenReason(phase, verdict))));
        }

        var recorded = (phase.GitCommit ?? string.Empty).Trim();
        if (recorded.Length == 0)
        {
            throw ConductorException.Rejected(
                "turn.accept.carried.no.commit",
                ConductorMessages.Text("turn.accept.carried.no.commit", ("taskRef", taskRef), ("carrying", carryingPhase)));
        }

        var verify = await _runGit(["rev-parse", "--verify", recorded + "^{commit}"], repoPath, ct);
        if (!verify.Success)
        {
            throw ConductorException.Rejected(
                "turn.accept.carried.commit.not.found",
                ConductorMessages.Text(
                    "turn.accept.carried.commit.not.found",
                    ("taskRef", taskRef),
                    ("carrying", carryingPhase),
                    ("commit", recorded),
                    ("repoPath", repoPath),
                    ("tail", TurnSessionHost.Tail(verify.Stderr, verify.Stdout))));
        }
        var carrierCommit = verify.Stdout.Trim();

        var ancestor = await _runGit(["merge-base", "--is-ancestor", carrierCommit, "HEAD"], repoPath, ct);
        if (ancestor.ExitCode == 1)
        {
            throw ConductorException.Rejected(
                "turn.accept.carried.not.on.branch",
                ConductorMessages.Text(
                    "turn.accept.carried.not.on.branch",
                    ("taskRef", taskRef),
                    ("carrying", carryingPhase),
                    ("commit", Short(carrierCommit)),
                    ("branch", targetBranch)));
        }
        if (ancestor.ExitCode != 0)
        {
            throw Unmeasured(taskRef, phaseNumber, carryingPhase, new GitFailure(
                "merge-base --is-ancestor", ancestor.ExitCode, TurnSessionHost.Tail(ancestor.Stderr, ancestor.Stdout)));
        }

        return carrierCommit;
    }

    /// <summary>
    /// The first first-parent ancestor of <paramref name="carrierCommit"/> that the carried phase does not own —
    /// the commit just before the carried phase's range.
    /// </summary>
    private async Task<string> RangeBaseAsync(
        string taskRef,
        int taskNumber,
        int phaseNumber,
        int carryingPhase,
        string carrierCommit,
        string repoPath,
        CancellationToken ct)
    {
        var log = await _runGit(
            ["log", "--first-parent", $"-n{RangeWindow}", "--format=%H%x1f%P%x1f%s", carrierCommit], repoPath, ct);
        var commits = log.Success ? LaneCommit.ParseLog(log.Stdout) : null;
        var rangeBase = commits?
            .Skip(1)
            .FirstOrDefault(c => c.Owner is null || !c.Owner.Is(taskRef, taskNumber, carryingPhase));
        if (rangeBase is null)
        {
            throw Unmeasured(taskRef, phaseNumber, carryingPhase, new GitFailure(
                "log --first-parent",
                log.ExitCode,
                log.Success
                    ? $"no commit before the range of F{carryingPhase} within {RangeWindow} first-parent commits"
                    : TurnSessionHost.Tail(log.Stderr, log.Stdout)));
        }

        return rangeBase.Sha;
    }

    /// <summary>
    /// Merges <paramref name="commit"/> into <paramref name="into"/> without touching the working tree and reports
    /// whether the result equals <paramref name="into"/>'s own tree, the conflicting paths, or why it could not measure.
    /// </summary>
    private async Task<MergeProbe> MergeIntoAsync(string into, string commit, string repoPath, CancellationToken ct)
    {
        var tree = await _runGit(["rev-parse", "--verify", into + "^{tree}"], repoPath, ct);
        if (!tree.Success)
        {
            return MergeProbe.Unmeasured(new GitFailure(
                "rev-parse ^{tree}", tree.ExitCode, TurnSessionHost.Tail(tree.Stderr, tree.Stdout)));
        }

        var merge = await _runGit(
            ["merge-tree", "--write-tree", "--name-only", "--no-messages", into, commit], repoPath, ct);
        if (merge.ExitCode is not (0 or 1))
        {
            return MergeProbe.Unmeasured(new GitFailure(
                "merge-tree --write-tree", merge.ExitCode, TurnSessionHost.Tail(merge.Stderr, merge.Stdout)));
        }

        var lines = merge.Stdout.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var written = lines.FirstOrDefault()?.Trim() ?? string.Empty;
        if (written.Length == 0)
        {
            return MergeProbe.Unmeasured(new GitFailure("merge-tree --write-tree", merge.ExitCode, "no tree in the output"));
        }

        if (merge.ExitCode == 1)
        {
            var conflicts = lines.Skip(1).TakeWhile(l => l.Trim().Length > 0).Select(l => l.Trim()).ToList();
            return new MergeProbe(false, conflicts, null);
        }

        return new MergeProbe(
            string.Equals(written, tree.Stdout.Trim(), StringComparison.OrdinalIgnoreCase),
            Array.Empty<string>(),
            null);
    }

    private static ConductorException LedgerBound(string taskRef, int carryingPhase, int recorded)
        => ConductorException.Rejected(
            "turn.accept.carried.ledger.bound",
            ConductorMessages.Text(
                "turn.accept.carried.ledger.bound",
                ("taskRef", taskRef),
                ("carrying", carryingPhase),
                ("recorded", recorded)));

    private static ConductorException Unmeasured(string taskRef, int phaseNumber, int carryingPhase, GitFailure failure)
        => ConductorException.Instrument(
            "turn.accept.carried.unmeasured",
            ConductorMessages.Text(
                "turn.accept.carried.unmeasured",
                ("taskRef", taskRef),
                ("phaseNumber", phaseNumber),
                ("carrying", carryingPhase),
                ("step", failure.Step),
                ("exitCode", failure.ExitCode),
                ("tail", failure.Tail)));

    private static string Short(string sha) => sha.Length <= 10 ? sha : sha.Substring(0, 10);

    private sealed record GitFailure(string Step, int ExitCode, string Tail);

    private sealed record MergeProbe(bool Contained, IReadOnlyList<string> Conflicts, GitFailure? Failure)
    {
        public static MergeProbe Unmeasured(GitFailure failure) => new(false, Array.Empty<string>(), failure);
    }
}
