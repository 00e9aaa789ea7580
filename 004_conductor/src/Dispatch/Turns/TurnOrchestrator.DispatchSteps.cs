/*
 * Helper steps for the dispatch path, sharing the partial class's ledger, lane slots, clock and
 * session host. They rebuild fallback parts from a ledger entry's binding and check that a lane's
 * worktree is free before launch. They resolve which lane a phase or issue dispatch uses and apply
 * the worktree environment whose settings path, permission mode and identity age a held dispatch
 * carries. They record the dispatch's ledger row, add, withdraw or remove a phase area choice, and
 * start a verify build, scheduling the launch to wait for it when the build is not done.
 */
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    /// <summary>
    /// Rebuilds the profile context and prepare request for a ledger entry by its binding kind: a
    /// phase binding re-reads the phase from the task server, issue work defers to lane slots, and
    /// any other binding returns null so the caller gets no fallback parts.
    /// </summary>
    private async Task<(TurnProfileContext, PrepareRequest)?> FallbackPartsAsync
        (
        TurnLedgerEntry entry,
        TurnExecutionProfile current,
        CancellationToken ct)
    {
        switch (entry.Bound())
        {
            case TurnRecordBinding.Phase binding:
                var phase = await _taskServer.GetPhaseAsync(binding.TaskNumber, binding.PhaseNumber, ct);
                // The prepare template is given the entry's own area, so a fallback launch keeps
                // the area the original turn ran in.
                return (
                    TurnLaneSlots.ProfileContextOf(phase, binding.PhaseNumber, entry.Intent, entry.Lane),
                    TurnLaneSlots.PrepareTemplateOf(phase, entry.Lane, entry.Intent, current) with { Area = entry.Area() });
            case TurnRecordBinding.IssueWork issueWork:
                return _laneSlots.IssueFallbackPartsOf(entry, issueWork, current);
            default:
                return null;
        }
    }

    /// <summary>
    /// Oturumun GERCEK çalışma profili — ledger girdisinden.
    /// </summary>
    private static TurnExecutionProfile CurrentProfileOf(TurnLedgerEntry entry)
        => new(
            entry.ExecutionProfile ?? "-",
            entry.Model,
            entry.Effort,
            entry.ProfileSource ?? "-",
            entry.Catalog ?? "olculemedi",
            entry.Surface ?? "mcp",
            entry.ProfileSlot ?? "primary",
            entry.FallbackReason,
            true,
            null,
            null,
            null,
            null);

    /// <summary>
    /// Removal is refused while any open turn sits on the same task and phase of the project
    /// (project compared case-insensitively); the conflict lists every such session with its
    /// address, and nothing is removed in that case.
    /// </summary>
    public PhaseAreaChoice RemovePhaseAreaChoice(string project, int taskNumber, int phaseNumber, string removedBy)
    {
        var openTurns = _ledger.ListOpen()
            .Where(t => t.TaskNumber == taskNumber
                && t.PhaseNumber == phaseNumber
                && string.Equals(t.Project, project, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (openTurns.Count > 0)
        {
            throw ConductorException.Conflict(
                "turn.phase.area.choice.open.turn",
                ConductorMessages.Text("turn.phase.area.choice.open.turn", [
                    ("project", project),
                    ("taskNumber", taskNumber),
                    ("phaseNumber", phaseNumber),
                    ("turns", string.Join("; ", openTurns.Select(t => t.SessionName + " (" + t.Address() + ")"))),
                ]));
        }

        return _laneSlots.RemoveAreaChoice(project, taskNumber, phaseNumber, removedBy, _clock.GetUtcNow());
    }

    /// <summary>
    /// Appends one area line to the environment text: a pending decision renders as "given" without
    /// a dispatch id, a recorded one as "recorded" with its dispatch id, and no decision leaves the
    /// environment as it was.
    /// </summary>
    private static string? WithAreaLine(string? environment, PhaseAreaDecision? decision)
    {
        var line = decision switch
        {
            { Pending: { } pending } => TurnAreaChoice.EnvironmentLine(pending.AreaKey, "given", pending.DefaultOutcome, null),
            { Recorded: { } recorded } => TurnAreaChoice.EnvironmentLine(recorded.AreaKey, "recorded", recorded.DefaultOutcome, recorded.DispatchId),
            _ => null,
        };
        if (line is null)
        {
            return environment;
        }

        // A blank environment is replaced by the line alone; otherwise the environment is trimmed
        // first, so " X \n" plus a line becomes "X\n" followed by the line.
        return string.IsNullOrWhiteSpace(environment)
            ? line
            : environment.Trim() + "\n" + line;
    }

    /// <summary>
    /// Warns only when every condition holds: intent "do", a work type that produces code, a
    /// stepless area that has an area value, and HasCheckpoint explicitly false; a null
    /// HasCheckpoint gives no warning.
    /// </summary>
    internal static string? SteplessAreaWarning(PhaseDetail phase, int phaseNumber, string intent, PhaseAreaResolution? area)
    {
        if (intent != "do"
            || !ChangeProduction.ProducesCode(phase.WorkType)
            || area is not { Stepless: true, Area: { } steplessArea }
            || phase.HasCheckpoint != false)
        {
            return null;
        }

        return ConductorMessages.Text("turn.warning.area.stepless.checkpointless", [
            ("area", steplessArea.Describe()),
            ("taskRef", phase.TaskContext.RefOrNumber()),
            ("phase", phaseNumber),
        ]);
    }

    /// <summary>
    /// A pending decision is written now under this dispatch id, chooser and current time and
    /// becomes a "given" choice; only when nothing is pending is a recorded decision reused as
    /// "recorded" without writing; no decision yields null.
    /// </summary>
    private TurnAreaChoice? AreaChoiceOf(PhaseAreaDecision? decision, PhaseDetail phase, DispatchTurnRequest request, string dispatchId, string chosenBy, string language)
    {
        if (decision?.Pending is { } pending)
        {
            return TurnAreaChoice.Of(
                _laneSlots.RecordAreaChoice(
                    TurnLaneSlots.PhaseAreaRequestOf(phase, request.PhaseNumber, request.Area),
                    pending,
                    dispatchId,
                    chosenBy,
                    _clock.GetUtcNow()),
                "given",
                language);
        }

        return decision?.Recorded is { } recorded
            ? TurnAreaChoice.Of(recorded, "recorded", language)
            : null;
    }

    /// <summary>
    /// Undoes the area choice of a dispatch whose row failed; an expected failure of the undo is
    /// only logged with the row failure's message, while any other exception propagates.
    /// </summary>
    private void WithdrawAreaChoice(PhaseDetail phase, DispatchTurnRequest request, string dispatchId, Exception rowFailure)
    {
        try
        {
            _laneSlots.WithdrawAreaChoice(TurnLaneSlots.PhaseAreaRequestOf(phase, request.PhaseNumber, request.Area), dispatchId);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            _logger.LogWarning(
                ex,
                "Faz alani secimi geri alinamadi ({Project} #{Task} F{Phase}, dispatch {DispatchId}); dispatch satiri da yazilamadi: {RowFailure}",
                phase.TaskContext.Project,
                phase.TaskContext.TaskNumber,
                request.PhaseNumber,
                dispatchId,
                rowFailure.Message);
        }
    }

    /// <summary>
    /// Only the "verify" intent starts a build; other intents return (null, null).
    /// </summary>
    private async Task<(TurnVerifyBuild? Build, BuildJobRecord? AwaitingJob)> StartDispatchEvidenceAsync(PhaseDetail phase, string taskRef, int phaseNumber, string intent, string dispatchId, BuildRequestOrigin origin, PhaseArea? area, CancellationToken ct)
    {
        var build = intent == "verify"
            ? await StartVerifyBuildAsync(phase, taskRef, phaseNumber, dispatchId, origin, area, ct)
            : null;
        var job = build?.Job;
        // The job is reported as awaiting only while it is not Done, so a build that already
        // finished lets the dispatch launch without waiting.
        return (build, job is not null && job.Status != BuildJobStatus.Done ? job : null);
    }

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// A new resolution helper is built on each access, with git calls routed through the session
    /// host.
    /// </summary>
    private TurnResolution Resolutions => new(
        _taskServer,
        (args, dir, token) => _sessionHost.RunGitAsync(args, dir, token),
        _ledger,
        _clock);

    /// <summary>
    /// Built fresh on each access like Resolutions, with the same git routing.
    /// </summary>
    private TurnCarriage Carriage => new(
        _ledger,
        (args, dir, token) => _sessionHost.RunGitAsync(args, dir, token));

    /// <summary>
    /// Writes the profile surface, session surface, backend environment and commit attribution into
    /// the worktree, adding each step's results to the caller's refreshed list in that order.
    /// </summary>
    private (string SettingsPath, string PermissionMode, double? IdentityAge) ApplyDispatchEnvironment(string worktreePath, TurnExecutionProfile profile, List<string> refreshed, List<string> warnings)
    {
        refreshed.AddRange(_laneSlots.ApplyProfileSurface(worktreePath, profile));
        refreshed.AddRange(_sessionHost.Driver.Writers.Profile.ApplySessionSurface(worktreePath, Opt.Turns.ResidualSkillOverrides));
        refreshed.AddRange(_laneSlots.ApplyBackendEnv(worktreePath, profile));
        refreshed.AddRange(_laneSlots.ApplyCommitAttribution(worktreePath, profile));
        var permissions = _sessionHost.Driver.Writers.Permissions;
        var settingsPath = permissions.SettingsPath(worktreePath);
        var permissionMode = permissions.PermissionMode(Opt.Turns.PermissionMode);
        var identityAge = TurnEnvironment.IdentityAgeHours(worktreePath, _clock.GetUtcNow());
        // An identity older than the lease lifetime adds a warning; an age that could not be read
        // (null) adds none.
        if (identityAge is { } age && age > TurnEnvironment.LeaseLifetimeHours)
        {
            warnings.Add(ConductorMessages.Text("turn.warning.dispatch.identity.age", [
                ("age", age),
                ("leaseHours", TurnEnvironment.LeaseLifetimeHours),
            ]));
        }

        return (settingsPath, permissionMode, identityAge);
    }

    /// <summary>
    /// Writes the new dispatch's ledger row from the row anchor and fallback site: task and phase
    /// numbers come only from a phase binding and the issue fields only from an issue-work binding,
    /// blank model or effort are stored as null, and the status is "pending" or, with an awaiting
    /// job, "awaiting-build" with that job's note.
    /// </summary>
    private void RecordDispatchRow(
        string dispatchId,
        string sessionName,
        TurnOrchestrator.DispatchRowAnchor anchor,
        string intent,
        FallbackSite site,
        string? counterpart,
        string? coordinatorAddress,
        string? coordinatorSessionId,
        TurnExecutionProfile profile,
        string? message,
        BuildJobRecord? awaitingJob,
        string? buildJobId,
        PhaseArea? area = null,
        TurnLaneSelection? laneSelection = null,
        TurnSkillExclusion? skillExclusion = null)
    {
        var lane = site.Lane;
        var dispatchTarget = site.DispatchTarget;
        var worktreePath = site.WorktreePath;
        var phaseBinding = anchor.Binding as TurnRecordBinding.Phase;
        var issueBinding = anchor.Binding as TurnRecordBinding.IssueWork;
        var recorded = _ledger.Record(new TurnLedgerEntry(
            dispatchId,
            null,
            sessionName,
            null,
            anchor.Project,
            phaseBinding?.TaskNumber,
            phaseBinding?.PhaseNumber,
            lane,
            dispatchTarget,
            intent,
            worktreePath,
            counterpart,
            coordinatorAddress,
            _clock.GetUtcNow(),
            null,
            profile.Name,
            NullIfBlank(profile.Model),
            NullIfBlank(profile.Effort),
            profile.Source,
            null,
            anchor.TaskRef,
            coordinatorSessionId,
            awaitingJob is null ? "pending" : "awaiting-build",
            awaitingJob is null ? null : AwaitingBuildNote(awaitingJob.Id),
            null,
            null,
            null,
            null,
            profile.Surface,
            profile.Slot,
            profile.FallbackReason,
            profile.Catalog,
            message,
            null,
            _laneSlots.LaneKeyId(worktreePath),
            buildJobId,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null)
        {
            DispatchReviewId = anchor.ReviewId,
            DispatchReviewResult = anchor.ReviewResult,
            DispatchPhaseStatus = anchor.PhaseStatus,
            IssueRef = issueBinding?.IssueRef,
            IssueWorkOrdinal = issueBinding?.Ordinal,
            IssueWorkStage = issueBinding?.Stage,
            AreaSource = area?.Source,
            AreaKey = area?.Key,
            LaneSelection = laneSelection,
            SkillExclusion = skillExclusion,
        });
        // A failed insert throws, so the dispatch does not go on without its ledger row.
        if (!recorded)
        {
            throw ConductorException.Instrument(
                "turn.dispatch.ledger.write.failed",
                ConductorMessages.Text("turn.dispatch.ledger.write.failed#insert", [("dispatchId", dispatchId)]));
        }
    }

    /// <summary>
    /// Queues the launch on the birth scheduler to run after the build job and returns at once with
    /// an "awaiting-build" reading whose note matches the one RecordDispatchRow writes for the same
    /// job id.
    /// </summary>
    private TurnBirthReading ScheduleLaunchAfterBuild(
        string dispatchId,
        string sessionName,
        string jobId,
        TurnExecutionProfile profile,
        FallbackSite site,
        Func<TurnExecutionProfile, string, string> compose,
        Func<TurnExecutionProfile, string, PriroTec.AgentCli.LaunchCommand> launchArgs)
    {
        var worktreePath = site.WorktreePath;
        var laneLaunch = site.LaneLaunch;
        // The site resolver hands back the captured site unchanged, so the deferred launch uses
        // the worktree and lane launch known at scheduling time.
        _birthScheduler.Run(token => LaunchAfterBuildAsync(
            new TurnOrchestrator.TurnVerifyLaunch(
                dispatchId,
                sessionName,
                worktreePath,
                jobId,
                profile,
                laneLaunch,
                compose,
                launchArgs,
                _ => Task.FromResult(site)),
            token));
        return new TurnBirthReading(
            dispatchId,
            "awaiting-build",
            AwaitingBuildNote(jobId),
            null,
            null,
            sessionName,
            null,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Verify always runs under the "governance" role; other intents use the phase's trimmed role,
    /// and an empty role is rejected before any seat occupants are read.
    /// </summary>
    private async Task<(string Lane, TurnLaneSelection Selection)> ResolveDispatchLaneAsync(DispatchTurnRequest request, PhaseDetail phase, string intent, PhaseAreaResolution? area, List<string> warnings, CancellationToken ct)
    {
        var context = phase.TaskContext;
        var role = intent == "verify" ? "governance" : (phase.Role ?? "").Trim();
        if (role.Length == 0)
        {
            throw ConductorException.Rejected(
                "turn.lane.no.candidate",
                ConductorMessages.Text("turn.lane.no.candidate#role.empty", [
                    ("ref", context.RefOrNumber()),
                    ("phase", request.PhaseNumber),
                ]));
        }

        var occupants = await ReadSeatOccupantsAsync(warnings, ct);
        // For verify, the lanes that already wrote this phase are passed to candidate measurement;
        // other intents pass an empty list.
        IReadOnlyList<string> producers = intent == "verify"
            ? _ledger.ListPhaseWriterLanes(context.TaskNumber, request.PhaseNumber)
            : Array.Empty<string>();
        // Each candidate lane gets a session name derived from the task ref, phase number and that
        // lane.
        return await SelectOrOpenSeatAsync(
            () => _laneSlots.MeasureLaneCandidatesAsync(phase, intent, role, area, occupants, _ledger.ListWorktreeUse(), producers, ct),
            lane => TurnSessionName.Derive(context.RefOrNumber(), request.PhaseNumber, lane));
    }

    /// <summary>
    /// Same seat selection as the phase path, but issue candidates are measured without a role or
    /// producer lanes and session names come from the issue ref and work ordinal.
    /// </summary>
    private async Task<(string Lane, TurnLaneSelection Selection)> ResolveIssueLaneAsync(string project, string app, PriroTec.Conductor.Issues.IssueWork work, List<string> warnings, CancellationToken ct)
    {
        var occupants = await ReadSeatOccupantsAsync(warnings, ct);
        return await SelectOrOpenSeatAsync(
            () => _laneSlots.MeasureIssueLaneCandidatesAsync(project, app, occupants, _ledger.ListWorktreeUse(), ct),
            lane => TurnSessionName.DeriveIssue(work.IssueRef, work.Ordinal, lane));
    }

    private static void RequireLaneFree(
        IReadOnlyList<TurnView> roster,
        IReadOnlyList<TurnLedgerEntry> openTurns,
        IReadOnlyList<string> rosterWarnings,
        string worktreePath,
        string lane,
        Func<IReadOnlyList<string>, TurnWaitCommand> waitFor)
    {
        // Occupancy combines the roster with open ledger turns; the flag passed is true only when
        // the roster read produced no warnings, and only occupants in this worktree count.
        var occupants = TurnLaneOccupancy.In(TurnLaneOccupancy.Of(roster, openTurns, rosterWarnings.Count == 0), worktreePath);
        if (occupants.Count > 0)
        {
            // Occupant ids are de-duplicated by ordinal comparison before the wait command is
            // built, and the same ids go into both the message's wait part and the error
            // parameters.
            var occupantIds = occupants.Select(o => o.Id).Distinct(StringComparer.Ordinal).ToList();
            var wait = waitFor(occupantIds);
            throw ConductorException.Conflict(
                "turn.lane.busy",
                ConductorMessages.Text("turn.lane.busy", [
                    ("worktree", worktreePath),
                    ("occupants", string.Join("; ", occupants.Select(o => o.Describe))),
                    ("lane", lane),
                    ("cancelWindows", TurnCancelWindows),
                ]) + TurnErrors.WaitPart(wait),
                null,
                TurnErrors.WaitParams(occupantIds, wait));
        }
    }
}
