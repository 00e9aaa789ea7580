using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Blames;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Sessions;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    public async Task<TakeOverTurnsReport> TakeOverTurnsAsync(TakeOverTurnsRequest request, CancellationToken ct = default)
    {
        var name = TurnCoordinatorGate.BareAddress(request.Coordinator ?? "");
        if (name.Length == 0) throw TurnTakeOverErrors.CoordinatorRequired();

        var (_, peers, rosterWarnings, _) = await _sessionHost.ReadRosterAsync(false, ct);
        var identity = TurnCoordinatorGate.ResolveCoordinatorIdentity(name, peers, rosterWarnings);
        if (identity.Failure is { } failure) throw failure.ToException();
        var sessionId = identity.SessionId
            ?? throw TurnTakeOverErrors.Unresolved(name, identity.Evidence, rosterWarnings.Count);

        var open = _ledger.ListOpen().Where(e => e.TaskNumber == request.TaskNumber).ToList();
        if (open.Count == 0) throw TurnTakeOverErrors.NoOpenTurns(request.TaskRef);

        var theirs = open
            .Where(e => !string.Equals(e.CoordinatorSessionId, sessionId, StringComparison.Ordinal))
            .ToList();
        var readings = theirs.ToDictionary(
            e => e.DispatchId,
            e => string.IsNullOrWhiteSpace(e.CoordinatorAddress)
                ? null
                : TurnCoordinatorGate.MeasureCoordinator(
                    e.CoordinatorAddress, e.CoordinatorSessionId, peers, rosterWarnings),
            StringComparer.Ordinal);
        var reason = string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim();
        var unevidenced = theirs.Where(e => TurnTakeOverRules.NeedsReason(readings[e.DispatchId])).ToList();
        if (unevidenced.Count > 0 && reason is null)
            throw TurnTakeOverErrors.ReasonRequired(request.TaskRef, unevidenced, e => readings[e.DispatchId]);

        var stamp = _clock.GetUtcNow();
        var taken = new List<TakenOverTurn>(open.Count);
        foreach (var entry in open)
        {
            if (!theirs.Contains(entry))
            {
                taken.Add(TakenOverTurn.Of(entry, null, "already-owned"));
                continue;
            }
            var reading = readings[entry.DispatchId];
            var handoff = new TurnCoordinatorHandoff(
                entry.CoordinatorAddress, entry.CoordinatorSessionId, reading?.Liveness,
                name, sessionId, reason, stamp);
            var handedOver = _ledger.HandOverCoordinator(entry.DispatchId, handoff);
            taken.Add(TakenOverTurn.Of(entry, reading, handedOver ? "taken" : "closed"));
        }

        return new TakeOverTurnsReport(request.TaskRef, name, sessionId, reason, taken,
            rosterWarnings,
            _waitCommands.ForCoordinator(name, peers));
    }

#if SECOND_COPY // derlenen: CheckDependenciesMergedAsync (TurnOrchestrator.VerifySummaryAndDependencies.cs)
    internal static async Task<List<string>> CheckDependenciesMergedAsync(
        TurnCarriage carriage, int taskNumber, int phaseNumber, int? resolvesPhase,
        IReadOnlyList<PhaseSummary>? summaries, string? listFailure,
        IReadOnlyList<DependencyReading> chain,
        string worktreePath, List<string> warnings, CancellationToken ct)
    {
        var preflight = await LaneBaseChecker.CheckAsync(
            () => ResolvePreflightAsync(taskNumber, phaseNumber, resolvesPhase,
                summaries, listFailure, chain, carriage),
            target => LaneBaseRequestOf(target, carriage.TaskRef, phaseNumber, chain, carriage.Intent, carriage.Lane),
            worktreePath);
        warnings.AddRange(preflight);
        return preflight;
    }
#endif

    /// <summary>Refuses a do-dispatch of a pending phase while a dependency it builds on is still open.</summary>
    internal static void RequireDependenciesDone(
        PhaseDetail phase, int phaseNumber, string intent, IReadOnlyList<DependencyReading> chain)
    {
        if (intent != "do") return;
        if (!string.Equals(phase.Status?.Trim(), "pending", StringComparison.OrdinalIgnoreCase)) return;
        foreach (var (dep, detailed, _) in chain)
        {
            if (detailed is null) return;
            if (PhaseTerminalStatuses.IsAbandoned(detailed.Status)) continue;
            if (TurnAcceptance.IsClosed(detailed.Status)) return;
            throw ConductorException.Conflict(DependencyNotDoneCode, ConductorMessages.Text(
                DependencyNotDoneCode, ("phase", phaseNumber),
                ("unmet", ConductorMessages.Text("turn.dispatch.dependency.not.done#part.unmet",
                    ("phase", dep.Number), ("status", detailed.Status)))));
        }
    }

    /// <summary>Fetches the summary and detail of every phase this target transitively depends on.
    /// A per-phase read failure degrades that dependency to a warning rather than failing the
    /// whole preflight.</summary>
    private async Task<IReadOnlyList<DependencyReading>> ReadDependencyChainAsync(
        int taskNumber, int phaseNumber, IReadOnlyList<PhaseSummary>? summaries, CancellationToken ct)
    {
        if (summaries is null) return [];
        var deps = TurnAcceptance.DependencyChain(summaries, phaseNumber);
        var readings = new List<DependencyReading>();
        foreach (var dependency in deps)
        {
            try
            {
                readings.Add(new DependencyReading(dependency,
                    await _taskServer.GetPhaseAsync(taskNumber, dependency.Number, ct), null));
            }
            // An expected read failure keeps the dependency with its failure message.
            catch (Exception error) when (ExpectedFailures.IsExpected(error))
            {
                readings.Add(new DependencyReading(dependency, null, error.Message));
            }
        }
        return readings;
    }

    // Only items whose branch the lane's checkout actually holds may be candidate bases: the
    // target and the open dependencies that are not yet resolved.
    /// <summary>Maps the target and its open dependency chain to the candidate base owners of
    /// the lane's branch.</summary>
    internal static LaneBaseRequest LaneBaseRequestOf(PhaseDetail target, string taskRef,
        int phaseNumber, IReadOnlyList<DependencyReading> chain, string intent, string lane)
    {
        // The target's own branch is the lane's own checkout, always base-eligible.
        var pending = new List<LaneBaseOwner> { new(phaseNumber, target.GitCommit) };
        foreach (var (summary, detailed, _) in chain)
        {
            if (detailed is null || PhaseTerminalStatuses.IsAbandoned(detailed.Status)) continue;
            if (TurnAcceptance.Resolve(detailed, summary.HasCheckpoint) is not null) continue; // closed: no live branch
            pending.Add(new LaneBaseOwner(summary.Number, detailed.GitCommit));
        }
        var context = target.TaskContext;
        var branch = PrepareOrchestrator.BranchName(AppPathResolver.BuildKey(context.Project, context.App, context.Module), lane);
        return new LaneBaseRequest(taskRef, context.TaskNumber, pending, branch, intent == "verify");
    }

#if SECOND_COPY // derlenen: ReadPreviousPhaseBindingAsync (TurnOrchestrator.PermissionDenials.cs)
    /// <summary>Reads the previous phase's profile binding. A missing previous phase is legal
    /// (first phase); only a boundary failure throws.</summary>
    private async Task<(bool? Bound, TurnBindingSource Source)> ReadPreviousPhaseBindingAsync(
        PhaseDetail target, int taskNumber, int phaseNumber, IReadOnlyList<PhaseSummary>? phases,
        string? listFailure, List<string> preflight, List<string> warnings, CancellationToken ct)
    {
        int? matchedNumber = null;
        var current = phases?.FirstOrDefault(phase =>
            string.Equals(phase.Number.ToString(), phaseNumber.ToString(), StringComparison.Ordinal)
            || string.Equals(phase.Display, phaseNumber.ToString(), StringComparison.Ordinal)
            || (!string.IsNullOrWhiteSpace(phase.Name) && string.Equals(phase.Name, phaseNumber.ToString(), StringComparison.Ordinal)));
        if (current is null)
        {
            var missing = phases is null || phases.Count == 0
                ? ConductorMessages.Text("turn.prepare.binding.boundary.no.phases", ("taskRef", target.TaskContext.TaskNumber))
                : ConductorMessages.Text("turn.prepare.binding.boundary.no.match", ("taskRef", target.TaskContext.TaskNumber), ("targetPhase", phaseNumber));
            if (listFailure is not null) missing = ConductorMessages.Text("turn.prepare.binding.boundary.list.failed", ("taskRef", target.TaskContext.TaskNumber), ("detail", listFailure));
            preflight.Add(missing);
            warnings.Add(missing);
            return (await ProfileBindingReader.ReadBindingStateFromHeadAsync(target), TurnBindingSource.Unbound);
        }
        try
        {
            var previous = (phases ?? [])
                .Select(phase => new
                {
                    Number = int.TryParse(phase.Number.ToString(), out var number)
                        ? number
                        : int.TryParse(phase.Display, out number) ? number
                        : int.TryParse(phase.Name, out number) ? number : (int?)null,
                    phase,
                })
                .Where(phase => phase.Number.HasValue && phase.Number.Value < phaseNumber)
                .OrderByDescending(phase => phase.Number)
                .FirstOrDefault();
            if (previous is null) return (null, TurnBindingSource.Unbound);
            matchedNumber = previous.Number;
            return await ReadBoundPhaseBindingAsync(taskNumber, matchedNumber!.Value, current, phases!, listFailure,
                preflight, warnings, ct);
        }
        catch (Exception error) when (ExpectedFailures.IsExpected(error))
        {
            // A boundary failure while walking backward is loud; any other expected failure
            // marks the previous binding invalid.
            if (IsBoundaryFault(error))
            {
                warnings.Add(error.Message);
                throw BoundaryFault(error, "turn.dispatch.bindings",
                    ConductorMessages.Text("turn.prepare.binding.boundary", ("taskRef", taskNumber), ("phase", phaseNumber)));
            }
            preflight.Add(ConductorMessages.Text("turn.prepare.binding.invalid",
                ("taskRef", taskNumber), ("phase", phaseNumber), ("detail", error.Message)));
            warnings.Add(error.Message);
            return (await ProfileBindingReader.ReadExactBindingStateFromHeadAsync(target, ct), TurnBindingSource.Unbound);
        }
    }
#endif

    /// <summary>Reads the phase list for preflight binding checks. On an expected failure,
    /// returns null plus the failure text.</summary>
    private async Task<(IReadOnlyList<PhaseSummary>? Phases, string? Failure)> ReadPhaseListAsync(int taskNumber, CancellationToken ct)
    {
        try
        {
            return (await _taskServer.ListPhasesAsync(taskNumber, ct), null);
        }
        catch (Exception error) when (ExpectedFailures.IsExpected(error))
        {
            return (null, error.Message);
        }
    }

#if SECOND_COPY // derlenen: ReadBoundPhaseBindingAsync (TurnOrchestrator.SkillListing.cs)
    private async Task<(bool? Bound, TurnBindingSource Source)> ReadBoundPhaseBindingAsync(
        int taskNumber, int phaseNumber, PhaseSummary current, IReadOnlyList<PhaseSummary> phases,
        string? listFailure, List<string> preflight, List<string> warnings, CancellationToken ct)
    {
        var ownership = await ProfileBindingReader.ReadOwnershipFromHeadAsync(current, ct);
        var exactReading = ProfileBindingReader.ReadExactBindingFromHead(ownership.CheckpointAddress);
        if (exactReading.IsProvenAbsent)
        {
            exactReading = ProfileBindingReader.ReadBindingFromHead(ownership.CheckpointAddress);
        }
        var exact = exactReading.ToState(ownership.CheckpointAddress);
        if (exact.Bound.IsBound)
        {
            return (exact.Binding is not null, TurnBindingSource.Exact);
        }
        if (ownership.BoundaryMessage is { } boundaryMessage)
        {
            preflight.Add(ConductorMessages.Text("turn.prepare.binding.boundary.previous.profile",
                ("taskRef", taskNumber), ("phase", phaseNumber), ("detail", boundaryMessage)));
            warnings.Add(boundaryMessage);
            return (null, TurnBindingSource.Unbound);
        }
        if (!exact.Bound.IsBound
            && !TurnOwnershipQuery.UsesServerOwnershipProof(ownership.CheckpointAddress)
            && ownership.Twixt?.PhaseNumber == phaseNumber
            && TurnOwnershipQuery.History(ownership.CheckpointAddress)?.IsProven(phaseNumber, ownership.CheckpointAddress) is true)
        {
            preflight.Add(ConductorMessages.Text("turn.prepare.binding.previous.unbound",
                ("phase", phaseNumber)));
            return (null, TurnBindingSource.Unbound);
        }
        var probe = await PriorPhaseResolver.ResolveBoundAsync(ownership.Twixt?.PhaseNumber, phaseNumber, ownership.CheckpointAddress, phases, listFailure);
        if (probe.Bound is not null)
        {
            return (probe.Bound.Value, probe.Source);
        }
        preflight.Add(ConductorMessages.Text("turn.prepare.binding.previous.unbound",
            ("phase", phaseNumber)));
        return (false, TurnBindingSource.Unbound);
    }
#endif

#if SECOND_COPY // derlenen: StartVerifyBuildAsync (TurnOrchestrator.SeatAndVerifyBuild.cs)
    /// <summary>Starts a verify build for a dispatched phase. The entry is marked submitted
    /// before the start, so a lost response never strands a build already running; a start
    /// that faults releases the mark.</summary>
    private async Task<TurnVerifyBuild> StartVerifyBuildAsync(PhaseDetail phase, string taskRef, int phaseNumber,
        string dispatchId, BuildRequestOrigin origin, PhaseArea area, CancellationToken ct)
    {
        var location = new TurnBuildLocation(phase.TaskContext.Project, phase.TaskContext.App,
            phase.TaskContext.Module, phase.TaskContext.Name);
        if (!_buildService.TryMarkSubmitted(dispatchId, location, origin))
        {
            // A verdict landed while this dispatch traveled; submitting now would pair a
            // real build with a dead receipt.
            var pace = _ledger.Find(dispatchId)?.Phase ?? TurnPhaseEntry.Submitted;
            throw _entry.DispatchFailed("turn.verify.build.closed.before.submit",
                ConductorMessages.Text("turn.verify.build.closed.before.submit",
                    ("dispatchId", dispatchId)), pace);
        }
        VerifyJobStart started;
        try
        {
            started = await _taskedFlow.VerifyBuildProfileAsync(phase, taskRef, phaseNumber, origin, ct);
        }
        catch (Exception error) when (ExpectedFailures.IsExpected(error))
        {
            _buildService.TryRelease(dispatchId, location);
            throw _entry.BuildRefused(error, phase.TaskContext.TaskNumber, phaseNumber, dispatchId);
        }
        if (!_buildService.TryAttach(dispatchId, started.JobId, _clock.GetUtcNow(), defer: true))
        {
            // A release resolved a finished build while the start was still in flight;
            // its attach lost the race.
            throw new NotSupportedException(BuildJobStore.SweptMutationDefect);
        }
        return new TurnVerifyBuild(started.JobId, await AwaitVerifySummaryAsync(started.JobId, ct));
    }
#endif

    /// <summary>The build origin of a verify dispatch, recording why no coordinator can be
    /// reached when its address or session is missing.</summary>
    internal static BuildRequestOrigin VerifyOrigin(string lane, string worktreePath, string sessionName,
        string? coordinatorAddress, string? coordinatorSessionId)
    {
        var address = string.IsNullOrWhiteSpace(coordinatorAddress) ? null : coordinatorAddress;
        var session = string.IsNullOrWhiteSpace(coordinatorSessionId) ? null : coordinatorSessionId;
        var absence = address is null
            ? CodedText.Of("build.coordinator.absence.verify.no.address",
                ConductorMessages.Text("turn.verify.origin.coordinator#no.address"))
            : session is null
                ? CodedText.Of("build.coordinator.absence.verify.no.session",
                    ConductorMessages.Text("turn.verify.origin.coordinator#no.session"))
                : null;
        return new BuildRequestOrigin("verify-dispatch", lane, worktreePath, sessionName, address, session,
            null, null, null, null).WithCoordinatorAbsence(absence);
    }

    /// <summary>Releases an awaiting-build dispatch and, when the release took, stamps the launch failure.</summary>
    private void CloseAwaitingBuild(string dispatchId, string releaseNote, string failure)
    {
        if (_ledger.ReleaseForLaunch(dispatchId, releaseNote, null))
        {
            StampLaunchFailure(dispatchId, failure);
        }
    }

    /// <summary>A dispatch already closed cannot launch: stamps its birth as launch-failed,
    /// naming who closed it.</summary>
    private bool ClosedBeforeLaunch(string dispatchId, string what, string summary)
    {
        var entry = _ledger.Find(dispatchId);
        if (entry?.ClosedAt is null) return false;
        _ledger.StampBirth(dispatchId, new TurnBirthStamp("launch-failed",
            ConductorMessages.Text("turn.note.verify.closed.before.launch",
                ("what", what),
                ("closer", entry.ClosedBy ?? ConductorMessages.Text("turn.note.birth.closed.row#part.closer.unknown")),
                ("summary", summary)),
            _clock.GetUtcNow(), null, null, null, null));
        return true;
    }

    /// <summary>Recovers awaiting-build dispatches stranded across a restart. A row still parked
    /// on awaiting-build at startup is resolved once from durable state: a missing or
    /// interrupted build job, or a lane that cannot be set up, releases the dispatch;
    /// otherwise the wait for the build is resumed. It never re-runs a build.</summary>
    public TurnAwaitingBuildRecovery RecoverAwaitingBuilds()
    {
        var settled = new List<string>();
        var releases = new List<string>();
        foreach (var entry in _ledger.ListOpen()
            .Where(entry => entry.ClosedAt is null && entry.BirthOutcome == "awaiting-build"))
        {
            var dispatchId = entry.DispatchId;
            var job = entry.BuildJobId is { } recordedJobId ? _buildService.Get(recordedJobId) : null;
            string? unusable;
            if (entry.BuildJobId is not null)
            {
                unusable = job is null
                    ? ConductorMessages.Text("turn.recover.awaiting.build#job.missing",
                        ("jobId", entry.BuildJobId))
                    : SqliteBuildJobStore.WasInterrupted(job)
                        ? ConductorMessages.Text("turn.recover.awaiting.build#job.interrupted", ("jobId", job.Id))
                        : null;
            }
            else
            {
                unusable = ConductorMessages.Text("turn.recover.awaiting.build#no.job");
            }
            LaneLaunch? setup = null;
            if (unusable is null)
            {
                try
                {
                    setup = _sessionHost.SetupForTurn(dispatchId, entry.Lane!, entry.Target!);
                }
                catch (Exception error) when (IsBoundaryFault(error))
                {
                    unusable = ConductorMessages.Text("turn.recover.awaiting.build#setup.unresolved",
                        ("fault", BoundaryFault(error, dispatchId, "recover.setup")));
                }
            }
            if (unusable is not null)
            {
                CloseAwaitingBuild(dispatchId,
                    ConductorMessages.Text("turn.recover.awaiting.build#release", ("reason", unusable)),
                    ConductorMessages.Text("turn.recover.awaiting.build#failure", ("reason", unusable)));
                releases.Add($"{dispatchId}: {unusable}");
                continue;
            }
            var recovered = setup!;
            var current = CurrentProfileOf(entry);
            var stored = entry.LaunchMessage;
            _birthScheduler.Run(cancelToken => ResumeAwaitingBuildAsync(recovered, dispatchId, current, stored, entry.BuildJobId!, job!, cancelToken));
            settled.Add($"{dispatchId}: {entry.BuildJobId} ({job!.Status})");
        }
        return new TurnAwaitingBuildRecovery(settled, releases);
    }

    /// <summary>The verify band's job line for a build awaiting its slot.</summary>
    private static string AwaitingBuildSlot(string jobId) =>
        ConductorMessages.Text("turn.verify.build.slot#awaiting", ("jobId", jobId));

    /// <summary>The awaiting-build stage's ledger note: what is blocked, and the cancel controls
    /// that remain available during the stage.</summary>
    private static string AwaitingBuildNote(string jobId) =>
        ConductorMessages.Text("turn.note.awaiting.build",
            ("jobId", jobId), ("cancelWindows", TurnCancelWindows));

    /// <summary>The stable cancel-window list every surface repeats.</summary>
    internal static string TurnCancelWindows =>
        ConductorMessages.Text("turn.note.cancel.windows");
}
