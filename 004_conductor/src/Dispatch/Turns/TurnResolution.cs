using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The one place a scoped acceptance turn is resolved against the task server.
/// <para>
/// A resolution turn carries the accepted outcome of an earlier, ORIGINAL
/// phase into the current main. <c>resolves_phase</c> names that phase. When it
/// is absent and a resolution of the same phase was already recorded, the
/// recorded resolution is used.
/// </para>
/// <para>
/// This type owns the resolution contract: the intent check, resolving the
/// original, the ancestry gate, the squash application and the slot value.
/// </para>
/// </summary>
internal sealed class TurnResolution
{
    private readonly ITaskServerClient taskServer;
    private readonly Func<IReadOnlyList<string>, string, CancellationToken, Task<ProcessResult>> runGit;
    private readonly ITurnLedger ledger;
    private readonly TimeProvider clock;

    public TurnResolution(ITaskServerClient taskServer,
        Func<IReadOnlyList<string>, string, CancellationToken, Task<ProcessResult>> runGit,
        ITurnLedger ledger, TimeProvider clock)
    {
        this.taskServer = taskServer;
        this.runGit = runGit;
        this.ledger = ledger;
        this.clock = clock;
    }

    /// <summary>
    /// Decides whether a scoped phase turn is a resolution turn and, if it
    /// is, resolves the ORIGINAL phase it stands behind. The original is
    /// declared explicitly, or inferred from the resolution already recorded
    /// for this phase. <c>resolves_phase</c> naming this phase itself is
    /// rejected. Without a reusable recorded resolution the original is read
    /// from the task server; it must be accepted, have a recorded commit that
    /// exists in the repository, and must not already be an ancestor of HEAD.
    /// </summary>
    /// <exception cref="ConductorException">
    /// <c>turn.resolution.intent.invalid</c>, <c>turn.resolution.phase.self</c>,
    /// <c>turn.resolution.phase.rebound</c>, <c>turn.resolution.original.not.accepted</c>,
    /// <c>turn.resolution.original.no.commit</c>, <c>turn.resolution.original.commit.not.found</c>,
    /// <c>turn.resolution.original.merged</c>.
    /// </exception>
    public async Task<TurnResolutionTarget?> ResolveTargetAsync(PhaseDetail target, int phaseNumber, int? resolvesPhase,
        string intent, Func<Task<string>> repoPath, CancellationToken ct)
    {
        var context = target.TaskContext;
        var taskRef = context.RefOrNumber();
        var existing = ledger.FindResolution(context.TaskNumber, phaseNumber);

        if (resolvesPhase is { } stated)
        {
            if (!string.Equals(intent, "do", StringComparison.Ordinal))
            {
                throw ConductorException.Rejected("turn.resolution.intent.invalid",
                    ConductorMessages.Text("turn.resolution.intent.invalid", ("taskRef", taskRef), ("phase", phaseNumber), ("intent", intent)));
            }
            if (stated == phaseNumber)
            {
                throw ConductorException.Rejected("turn.resolution.phase.self",
                    ConductorMessages.Text("turn.resolution.phase.self", ("taskRef", taskRef), ("phase", phaseNumber)));
            }
            if (existing is not null && existing.OriginalPhase != stated)
            {
                throw ConductorException.Rejected("turn.resolution.phase.rebound",
                    ConductorMessages.Text("turn.resolution.phase.rebound", ("taskRef", taskRef), ("phase", phaseNumber),
                        ("recorded", existing.OriginalPhase), ("given", stated)));
            }
        }
        var originalPhase = resolvesPhase ?? existing?.OriginalPhase;
        if (originalPhase is null)
        {
            return null;
        }
        // A recorded resolution that is not re-applied: a non-do turn, or a
        // resolution that was already carried.
        if (existing is not null && (!string.Equals(intent, "do", StringComparison.Ordinal) || existing.Carried))
        {
            return new TurnResolutionTarget(existing.OriginalPhase, existing.OriginalCommit,
                await repoPath(), existing, Apply: false);
        }
        var (original, hasCheckpoint) = await ReadPhaseAsync(taskServer, context.TaskNumber, originalPhase.Value, ct);
        if (TurnAcceptance.Resolve(original, hasCheckpoint) is null)
        {
            throw ConductorException.Rejected("turn.resolution.original.not.accepted",
                ConductorMessages.Text("turn.resolution.original.not.accepted", ("taskRef", taskRef), ("original", originalPhase.Value),
                    ("phase", phaseNumber), ("reason", TurnAcceptance.UnprovenReason(original, hasCheckpoint))));
        }
        var recorded = (original.GitCommit ?? string.Empty).Trim();
        if (recorded.Length == 0)
        {
            throw ConductorException.Rejected("turn.resolution.original.no.commit",
                ConductorMessages.Text("turn.resolution.original.no.commit", ("taskRef", taskRef), ("original", originalPhase.Value)));
        }
        var repo = await repoPath();
        var verified = await runGit(["rev-parse", "--verify", recorded + "^{commit}"], repo, ct);
        if (!verified.Success)
        {
            throw ConductorException.Rejected("turn.resolution.original.commit.not.found",
                ConductorMessages.Text("turn.resolution.original.commit.not.found", ("taskRef", taskRef), ("original", originalPhase.Value),
                    ("commit", recorded), ("repoPath", repo), ("tail", TurnSessionHost.Tail(verified.Stderr, verified.Stdout))));
        }
        var commit = verified.Stdout.Trim();

        // Already in this checkout's line: the work shipped, this is noise.
        var ancestor = await runGit(["merge-base", "--is-ancestor", commit, "HEAD"], repo, ct);
        if (ancestor.ExitCode == 0)
        {
            throw ConductorException.Rejected("turn.resolution.original.merged",
                ConductorMessages.Text("turn.resolution.original.merged", ("taskRef", taskRef), ("original", originalPhase.Value),
                    ("commit", Short(commit))));
        }

        return new TurnResolutionTarget(originalPhase.Value, commit, repo, existing, Apply: true);
    }

    /// <summary>
    /// Applies the target's ORIGINAL commit onto the worktree with
    /// <c>merge --squash</c>. A target that does not apply, a phase that
    /// already has a commit, a kept dirty tree or a lane already committed on
    /// top of a recorded resolution return the recorded resolution. The
    /// original's range is proven first. Conflicted files are recorded with
    /// the resolution and left in the tree; a failed merge without conflicts
    /// is reset and reported, and an empty squash is rejected.
    /// </summary>
    public async Task<PhaseResolution> ApplyAsync(TurnResolutionTarget target, PhaseDetail phase, int phaseNumber,
        string worktreePath, List<string> refreshed, List<string> warnings, CancellationToken ct)
    {
        if (!target.Apply)
        {
            return target.Existing!;
        }
        var context = phase.TaskContext;
        var taskRef = context.RefOrNumber();
        var original = $"{taskRef} F{target.OriginalPhase}";

        // The phase already carries a delivery commit.
        if (!string.IsNullOrWhiteSpace(phase.GitCommit))
        {
            refreshed.Add(ConductorMessages.Text("turn.note.resolution#committed",
                ("original", original), ("commit", Short(phase.GitCommit.Trim()))));
            return target.Existing!;
        }
        var baseline = await HeadAsync(target.RepoPath, ct);
        var head = await HeadAsync(worktreePath, ct);
        var clean = await runGit(["status", "--porcelain", "--untracked-files=no"], worktreePath, ct);
        if (baseline is null || head is null || !clean.Success)
        {
            throw ConductorException.Instrument("turn.resolution.unmeasured",
                ConductorMessages.Text("turn.resolution.unmeasured", ("original", original),
                    ("worktree", worktreePath), ("tail", TurnSessionHost.Tail(clean.Stderr, clean.Stdout))));
        }

        var dirty = clean.Stdout.Trim();
        if (dirty.Length > 0)
        {
            if (target.KeepsTree(worktreePath))
            {
                refreshed.Add(ConductorMessages.Text("turn.note.resolution#kept",
                    ("original", original), ("base", Short(target.Existing!.BaseCommit)),
                    ("files", Listed(target.Existing.ConflictedFiles))));
                return target.Existing;
            }
            throw ConductorException.Conflict("turn.resolution.tree.dirty",
                ConductorMessages.Text("turn.resolution.tree.dirty", ("original", original), ("worktree", worktreePath)) + Environment.NewLine + dirty);
        }
        if (!string.Equals(head, baseline, StringComparison.OrdinalIgnoreCase))
        {
            if (target.Existing is not null)
            {
                refreshed.Add(ConductorMessages.Text("turn.note.resolution#committed",
                    ("original", original), ("commit", Short(head))));
                return target.Existing;
            }
            throw ConductorException.Rejected("turn.resolution.lane.off.base",
                ConductorMessages.Text("turn.resolution.lane.off.base", ("original", original), ("worktree", worktreePath),
                    ("lane", Short(head)), ("main", Short(baseline))));
        }

        await RequireOriginalRangeAsync(taskRef, context.TaskNumber, target, warnings, ct);
        var merge = await runGit(["merge", "--squash", target.OriginalCommit], worktreePath, ct);
        var unmerged = await runGit(["diff", "--name-only", "--diff-filter=U"], worktreePath, ct);
        var files = unmerged.Success
            ? unmerged.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : [];
        // Not a RESOLUTION conflict: the merge failed without conflicted
        // files — undo whatever it left behind.
        if (!merge.Success && files.Length == 0)
        {
            var reset = await runGit(["reset", "--hard", "HEAD"], worktreePath, ct);
            throw ConductorException.Instrument("turn.resolution.apply.failed",
                ConductorMessages.Text("turn.resolution.apply.failed", ("original", original), ("commit", Short(target.OriginalCommit)),
                    ("exitCode", merge.ExitCode), ("tail", TurnSessionHost.Tail(merge.Stderr, merge.Stdout)),
                    ("reset", reset.Success ? ConductorMessages.Text("turn.resolution.apply.failed#part.reset.done")
                        : ConductorMessages.Text("turn.resolution.apply.failed#part.reset.failed", ("tail", TurnSessionHost.Tail(reset.Stderr, reset.Stdout))))));
        }

        // The squashed delivery must not be empty: an original that merges
        // to nothing is rejected.
        var empty = await runGit(["status", "--porcelain", "--untracked-files=no"], worktreePath, ct);
        if (empty.Success && empty.Stdout.Trim().Length == 0)
        {
            throw ConductorException.Rejected("turn.resolution.original.empty",
                ConductorMessages.Text("turn.resolution.original.empty", ("original", original),
                    ("commit", Short(target.OriginalCommit)), ("main", Short(baseline))));
        }
        var applied = new PhaseResolution(context.Project, context.TaskNumber, phaseNumber,
            target.OriginalPhase, target.OriginalCommit, baseline, worktreePath, files, clock.GetUtcNow());
        ledger.RecordResolution(applied);
        refreshed.Add(files.Length == 0
            ? ConductorMessages.Text("turn.note.resolution#applied.clean", ("original", original),
                ("commit", Short(target.OriginalCommit)), ("base", Short(baseline)))
            : ConductorMessages.Text("turn.note.resolution#applied.conflicts", ("original", original),
                ("commit", Short(target.OriginalCommit)), ("base", Short(baseline)),
                ("count", files.Length), ("files", Listed(files))));
        return applied;
    }

    /// <summary>
    /// The slot value every resolution acceptance carries: which original was
    /// carried, how it was applied, the conflicted files, the <c>git diff</c>
    /// command that compares the original with the resolution and, when a
    /// resolution commit is known, the measured changes in the conflicted files.
    /// </summary>
    public async Task<string> SlotValueAsync(PhaseResolution resolution, string project, string taskRef,
        string resolutionCommit, string repoPath, CancellationToken ct)
    {
        var lines = new List<string>
        {
            $"carries   {TurnMessageComposer.PhaseAddress(project, taskRef, resolution.OriginalPhase)} (commit {Short(resolution.OriginalCommit)})",
            $"applied   merge --squash onto main {Short(resolution.BaseCommit)} at {resolution.AppliedAt:u}",
            resolution.ConflictedFiles.Count > 0
                ? $"conflicts {resolution.ConflictedFiles.Count}: {string.Join(", ", resolution.ConflictedFiles)}"
                : "conflicts none (applied cleanly)",
        };
        var resolved = string.IsNullOrWhiteSpace(resolutionCommit) ? "HEAD" : Short(resolutionCommit.Trim());
        var paths = resolution.ConflictedFiles.Count > 0 ? " -- " + string.Join(' ', resolution.ConflictedFiles) : string.Empty;
        lines.Add($"diff      git diff {Short(resolution.OriginalCommit)} {resolved}{paths}");
        if (!string.IsNullOrWhiteSpace(resolutionCommit) && resolution.ConflictedFiles.Count > 0)
        {
            var numstat = await runGit(
                ["diff", "--numstat", resolution.OriginalCommit, resolutionCommit.Trim(), "--", .. resolution.ConflictedFiles],
                repoPath, ct);
            lines.Add(numstat.Success
                ? "changed   " + Numstat(numstat.Stdout)
                : $"changed   unmeasured (git diff --numstat exit {numstat.ExitCode})");
        }
        return string.Join('\n', lines);
    }

    /// <summary>
    /// The conflict worker's allowed move: the open resolution when one is
    /// recorded, otherwise the message for starting a new one.
    /// </summary>
    public static string ConflictPath(ITurnLedger ledger, string taskRef, int taskNumber, int phaseNumber, string role)
        => OpenPath(ledger, taskRef, taskNumber, phaseNumber)
           ?? ConductorMessages.Text("turn.accept.merge#part.resolution.new",
               ("taskRef", taskRef), ("phaseNumber", phaseNumber), ("role", RoleOf(role)));

    /// <summary>
    /// The blocked worker's allowed move: the open resolution when one is
    /// recorded, otherwise the message for starting a new one.
    /// </summary>
    public static string SurfacePath(ITurnLedger ledger, string taskRef, int taskNumber, int phaseNumber, string role)
        => OpenPath(ledger, taskRef, taskNumber, phaseNumber)
           ?? ConductorMessages.Text("turn.accept.surface#part.resolution.new",
               ("taskRef", taskRef), ("phaseNumber", phaseNumber), ("role", RoleOf(role)));

    /// <summary>
    /// The rendered description of the first uncarried resolution — null when
    /// no open resolution is recorded.
    /// </summary>
    public static string? OpenPath(ITurnLedger ledger, string taskRef, int taskNumber, int phaseNumber)
        => OpenPath(ledger.ListResolutionsOf(taskNumber, phaseNumber).FirstOrDefault(r => !r.Carried), taskRef, phaseNumber);

    /// <summary>The rendered "open" description of a known open resolution, or
    /// null when there is none.</summary>
    public static string? OpenPath(PhaseResolution? open, string taskRef, int phaseNumber)
        => open is null
            ? null
            : ConductorMessages.Text("turn.accept.resolution#part.open",
                ("taskRef", taskRef), ("phaseNumber", phaseNumber), ("resolution", open.ResolutionPhase),
                ("appliedAt", $"{open.AppliedAt:u}"));

    /// <summary>The role named in the allowed-moves line, trimmed; "?" only
    /// when no role was recorded.</summary>
    private static string RoleOf(string role) => string.IsNullOrWhiteSpace(role) ? "?" : role.Trim();

    /// <summary>
    /// Proves the <b>original</b> phase's commit range against the applying
    /// checkout. An ancestry failure goes back as
    /// <c>turn.resolution.original.range</c>; an unreadable ancestry as
    /// <c>turn.resolution.unmeasured</c>.
    /// </summary>
    private async Task RequireOriginalRangeAsync(string taskRef, int taskNumber, TurnResolutionTarget target,
        List<string> warnings, CancellationToken ct)
    {
        try
        {
            await new TurnAncestorGate(taskServer, runGit)
                .RequireOwnAncestryAsync(taskRef, taskNumber, target.OriginalPhase, target.OriginalCommit,
                    target.RepoPath, warnings, ct);
        }
        catch (ConductorException ex) when (ex.Code.StartsWith("turn.accept.ancestor.", StringComparison.Ordinal))
        {
            var detail = ConductorMessages.Text("turn.resolution.original.range",
                ("original", $"{taskRef} F{target.OriginalPhase}"), ("code", ex.Code), ("detail", ex.Message));
            throw ex.Code == "turn.accept.ancestor.unreadable"
                ? ConductorException.Instrument("turn.resolution.unmeasured", detail)
                : ConductorException.Rejected("turn.resolution.original.range", detail);
        }
    }

    /// <summary>
    /// Reads the phase detail and its checkpoint presence from the phase list.
    /// An expected failure of the list read leaves presence null.
    /// </summary>
    internal static async Task<(PhaseDetail Detail, bool? HasCheckpoint)> ReadPhaseAsync(
        ITaskServerClient taskServer, int taskNumber, int phaseNumber, CancellationToken ct)
    {
        var detail = await taskServer.GetPhaseAsync(taskNumber, phaseNumber, ct);
        bool? hasCheckpoint = null;
        try
        {
            var phases = await taskServer.ListPhasesAsync(taskNumber, ct);
            hasCheckpoint = phases.FirstOrDefault(p => p.Number == phaseNumber)?.HasCheckpoint;
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
        }
        return (detail, hasCheckpoint);
    }

    /// <summary>The checkout's current commit, or null when git cannot say.</summary>
    private async Task<string?> HeadAsync(string path, CancellationToken ct)
    {
        var head = await runGit(["rev-parse", "HEAD"], path, ct);
        var sha = head.Stdout.Trim();
        return head.Success && sha.Length > 0 ? sha : null;
    }

    /// <summary><c>path +added -deleted</c> per line from <c>git diff --numstat</c>.</summary>
    private static string Numstat(string stdout)
    {
        var parts = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split('\t'))
            .Where(f => f.Length >= 3)
            .Select(f => $"{f[2]} +{f[0]} -{f[1]}")
            .ToList();
        return parts.Count > 0
            ? string.Join("; ", parts)
            : "none (the resolution equals the original in these files)";
    }

    private static string Listed(IReadOnlyList<string> files)
        => files.Count > 0 ? string.Join(", ", files) : "-";

    private static string Short(string sha) => sha.Length > 10 ? sha[..10] : sha;
}
