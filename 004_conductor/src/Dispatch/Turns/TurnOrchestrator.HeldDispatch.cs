/*
 * Carries a phase dispatch up to the point of launch and packs what the launch needs into a
 * HeldDispatch. It re-reads the roster and the open ledger, requires the lane and scope free,
 * looks for a revivable earlier turn, and resolves the return leg, coordinator gates and task
 * lock. It then refreshes, prepares and aligns the worktree, applies any resolution, checks
 * dependencies, and makes the profile launch-ready. Only after that does it mint a dispatch id,
 * start verify evidence, take over a foreign holder and record the dispatch row. The returned
 * closures rebuild message, response and command for whatever profile the launch finally uses.
 */
using PriroTec.AgentCli;
using PriroTec.Conductor.Cli;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Dispatch.Settings;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Sessions;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    async Task<HeldDispatch> PrepareHeldDispatchAsync(DispatchTurnRequest request, PhaseDetail phase,
        PhaseTaskContext ctx, string taskRef, string intent, string lane, LaneRole laneRole,
        TurnLaneSelection laneSelection, DispatchReady ready, TurnExecutionProfile profile,
        TurnProfileContext profileContext, string worktreePath, TurnResolutionTarget? resolutionTarget,
        PrepareRequest prepareTemplate, ProfileSelector requestedStamp, TurnLanguage language,
        TurnPermissionSet permissions, string sessionName, string? environment,
        IReadOnlyList<PhaseSummary>? phaseList, string? phaseListFailure, IReadOnlyList<DependencyReading> chain,
        string? foreignHolder, PhaseAreaDecision? areaDecision, TurnSkillExclusion? skillExclusion,
        PriroTec.Conductor.Dispatch.Local.LocalModelReservation? reservation, List<string> refreshed, List<string> warnings, CancellationToken ct)
    {
        (IReadOnlyList<TurnView> roster, IReadOnlyList<TurnPeer> peers,
                IReadOnlyList<string> issues, IReadOnlySet<string> _) =
            await _sessionHost.ReadRosterAsync(false, ct);
        // The open ledger is read once and reused by the lane, scope, coordinator and task-lock
        // checks, so they all judge one snapshot.
        var ledgerEntries = _ledger.ListOpen();
        // The same wait value is passed to both the lane check and the scope check.
        var laneWait = BlockerWait(request.ReturnAddress, request.DisjointTopology, peers);
        TurnOrchestrator.RequireLaneFree(roster, ledgerEntries, issues, worktreePath, lane,
            waitFor: laneWait);
        await _laneSlots.RequireScopeFreeAsync(
            phase, intent, worktreePath, laneRole, ledgerEntries, warnings, waitFor: laneWait,
            ct, area: ready.Area);

        IReadOnlyList<TurnLedgerEntry> phaseTurns = _ledger.ListPhaseTurns(ctx.TaskNumber, request.PhaseNumber);
        string sameCwd = intent, sameDir = laneRole.Role;
        // The phase's writer lanes are gathered only for verify turns. Other intents give the
        // revive search an empty list.
        IReadOnlyList<string> docLaneWriters = intent == "verify"
            ? _ledger.ListPhaseWriterLanes(ctx.TaskNumber, request.PhaseNumber)
            : [];
        var reviveTarget = TurnReviveCandidates.Find(phaseTurns, sameCwd, sameDir, docLaneWriters,
            _laneSlots.RoleOf, roster);
        // A revive candidate only adds a warning here. It is carried in the hold, not acted on.
        if (reviveTarget != null) warnings.Add(reviveTarget.Warning());
        var returnLeg = TurnReturnLeg.Resolve(request, ctx.Project, taskRef);
        var ret = returnLeg.Return;
        if (returnLeg.Warning is { } returnWarning) warnings.Add(returnWarning);

        string? counterpart = ResolveLiveCounterpart(ctx.TaskNumber, request.PhaseNumber, lane,
            peers, issues, warnings);
        var deliveryTarget = ready.LaneLaunch;
        string target = ready.DispatchTarget;
        (string envPath, string envStage, string envCwd, IReadOnlyList<string>? allowedRepos) =
            EvaluateCoordinatorGates(ret.Address, target, lane, ledgerEntries, peers, issues, warnings);
        string envWarning = EvaluateTaskLock(ret.Address, ctx.Project, ctx.TaskNumber, envCwd,
            ledgerEntries, peers, issues, warnings);
        warnings.AddRange(TurnMessageComposer.DetectCarriedRefs(request.Delta));
        // Open checklist items are those not done. A missing checklist or rules list counts as
        // zero.
        string message = TurnMessageComposer.Compose(new TurnMessageInput(
            ctx.Project, taskRef, request.PhaseNumber, intent, lane, worktreePath, ret,
            phase.Checklist?.Count(i => !i.IsDone) ?? 0,
            phase.Rules?.Count ?? 0, default, counterpart, request.Delta, environment,
            null, null, null, language.Value, language.User, null));

        // Builds a note of the form "name (dispatch id, address, open or closed)". It is passed as
        // a delegate, so the ledger is searched only if the note is asked for.
        string? PreviousSessionNote()
        {
            TurnLedgerEntry? last = _ledger.FindLatestSessionInWorktree(worktreePath);
            return last is null
                ? null
                : $"{last.SessionName} ({last.DispatchId}, {last.Address()}, {(last.ClosedAt is null ? ConductorMessages.Text("turn.refresh.previous.session#part.open") : ConductorMessages.Text("turn.refresh.previous.session#part.closed"))})";
        }

        // The keep-tree flag is true only when a resolution target keeps this worktree. With no
        // target it is false.
        bool refresh = await _laneSlots.NeedsRefreshAsync(worktreePath, request.Refresh, requestedStamp,
            PreviousSessionNote, refreshed, ct, resolutionTarget?.KeepsTree(worktreePath) ?? false);

        (worktreePath, var preWrittenReading) = await _laneSlots.PrepareForDispatchAsync(
            worktreePath, refresh, prepareTemplate, profile, refreshed, warnings, ct);
        // worktreePath now holds the path that preparation returned. Alignment, resolution,
        // dependency checks and the launch all use that path, not the one the caller derived.
        await _laneSlots.AlignLaneBaseAsync(
            ctx, worktreePath, TurnOrchestrator.LaneBaseRequestOf(phase, taskRef, request.PhaseNumber, chain, intent, lane),
            refreshed, warnings, ct);

        // The slot is null when there is no target or when applying it gives nothing. For verify
        // turns the phase's git commit goes to the slot lookup; for other intents null is passed.
        string? resolutionSlot = resolutionTarget is null ? null
            : await Resolutions.ApplyAsync(
                resolutionTarget, phase, request.PhaseNumber, worktreePath, refreshed, warnings, ct) is { } rep
                ? await Resolutions.SlotValueAsync(
                    rep, ctx.Project, taskRef, intent == "verify" ? phase.GitCommit : null,
                    resolutionTarget.RepoPath, ct)
                : null;

        await _laneSlots.EnsureLaneDependenciesAsync(worktreePath, ready.Area, refreshed, warnings, ct);
        // Merged-dependency checks run after lane dependencies are ensured. The original phase of
        // any resolution target is passed along.
        List<string> dependencies = await TurnOrchestrator.CheckDependenciesMergedAsync(
            Carriage, ctx.TaskNumber, request.PhaseNumber, resolutionTarget?.OriginalPhase,
            phaseList, phaseListFailure, chain, worktreePath, warnings, ct);
        (string? launchAuth, string? subject, double? dailyLimit) = ApplyDispatchEnvironment(
            worktreePath, profile, refreshed, warnings);
        warnings.AddRange(TurnPermissions.Warnings(subject, permissions));
        (bool? previousBinding, TurnBindingSource bindingSource) = await ReadPreviousPhaseBindingAsync(
            phase, request.TaskNumber, request.PhaseNumber, phaseList, phaseListFailure,
            dependencies, warnings, ct);

        LaneLaunch laneLaunch = deliveryTarget;
        FallbackSite site = new(profileContext, worktreePath, laneLaunch, target, lane,
            prepareTemplate);
        // The profile may be replaced here. The command, the dispatch row and the hold all use the
        // returned profile.
        profile = await _laneSlots.EnsureLaunchReadyAsync(
            site, profile, preWrittenReading, refreshed, warnings, ct);
        // The id is minted after all preparation, so evidence building and the dispatch row share
        // it.
        string dispatchId = TurnDispatchId.Mint();

        (TurnVerifyBuild? verify, BuildJobRecord? shotBuild) = await StartDispatchEvidenceAsync(
            phase, taskRef, request.PhaseNumber, intent, dispatchId, TurnOrchestrator.VerifyOrigin(lane, worktreePath, sessionName, ret.Address, envCwd), ready.Area, ct);
        string launchPath = worktreePath;
        // When a screenshot build job was started, the summary is an awaiting-build slot for that
        // job id rather than the verify summary. With neither, it is null.
        string? verifySummary = shotBuild is null ? verify?.Summary : TurnOrchestrator.AwaitingBuildSlot(shotBuild.Id);

        // These closures capture launchPath and the other locals, so the caller can recompose the
        // message, response or command for a different profile.
        TurnMessageInput TurnMessage(TurnExecutionProfile p, string? summary) => new(
            ctx.Project, taskRef, request.PhaseNumber, intent, lane, launchPath, ret,
            phase.Checklist?.Count(i => !i.IsDone) ?? 0, phase.Rules?.Count ?? 0, previousBinding,
            counterpart, request.Delta, environment, summary, bindingSource,
            TurnLaneSlots.FallbackSlot(p), language.Value, language.User, resolutionSlot);
        string ComposeMessage(TurnExecutionProfile p, string? summary) =>
            TurnMessageComposer.Compose(TurnMessage(p, summary));
        string ResponseString(TurnExecutionProfile p) =>
            TurnMessageComposer.ComposeResponse(TurnMessage(p, verifySummary));

        LaunchCommand Cmd(TurnExecutionProfile p, string body) =>
            TurnLaunchArgs(laneLaunch, sessionName, launchPath, intent, ctx.Project, lane, p,
                body, permissions);

        string args = ComposeMessage(profile, verifySummary);
        LaunchCommand command = Cmd(profile, args);

        string? awayReason = null;
        // A takeover happens only when another holder was found, and its result becomes the hold's
        // away reason.
        if (foreignHolder is not null)
        {
            awayReason = await _phaseHolders.TakeOverAsync(phase, request.PhaseNumber, foreignHolder,
                 request.TakeOverReason, worktreePath, ct);
        }

        TurnAreaChoice? areaChoice = AreaChoiceOf(
            areaDecision, phase, request, dispatchId, ret.Address, language.Value);
        // If recording fails for an area choice whose origin is "given", the choice is withdrawn
        // and the exception rethrown. For any other origin the exception propagates untouched.
        try
        {
            RecordDispatchRow(dispatchId, sessionName,
                DispatchRowAnchor.Of(phase, request.PhaseNumber, taskRef), intent, site,
                counterpart, ret.Address, envCwd, profile, args, shotBuild, verify?.JobId,
                ready.Area, laneSelection, skillExclusion);
        }
        catch (Exception ex) when (areaChoice?.Origin == "given")
        {
            WithdrawAreaChoice(phase, request, dispatchId, ex);
            throw;
        }

        // The reservation is released once the row is recorded. The caller's using statement also
        // disposes it when the caller returns.
        reservation?.Dispose();

        return new HeldDispatch(
            roster, returnLeg, site, (envPath, envStage, envCwd, envWarning, allowedRepos),
            dependencies, launchAuth, subject, dailyLimit, dispatchId, verify, shotBuild, args,
            command, ComposeMessage, ResponseString, Cmd, _waitCommands.ForReturnLeg(
                ret.Address, peers),
            areaChoice, reviveTarget, awayReason);
    }
}
