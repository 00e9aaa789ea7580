/*
 * Runs one phase-turn dispatch from request to report. It reads the phase, resolves skill
 * exclusion, the area, the phase list and the dependency chain, and passes the holder and
 * readiness gates. It then picks a lane and its worktree and hands everything to
 * PrepareHeldDispatchAsync inside that lane tree. The returned hold either waits on a build job or
 * launches at once, and both paths feed a DispatchTurnReport. The warnings and refreshed lists are
 * created here and threaded through every later step, so notes from all stages reach the one
 * report.
 */
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.ConnectionStrings;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    public async Task<DispatchTurnReport> DispatchTurnAsync(DispatchTurnRequest request, CancellationToken ct = default)
    {
        // The intent is parsed first because the gates, lane choice, refresh rules and message
        // composition below all branch on it.
        var intent = TurnIntent.Parse(request.Intent);

        var phase = await _taskServer.GetPhaseAsync(request.TaskNumber, request.PhaseNumber, ct);
        var ctx = phase.TaskContext;
        var taskRef = ctx.RefOrNumber();
        var refreshed = new List<string>();
        var warnings = new List<string>();

        var skillExclusion = TurnSkillExclusionGate.Resolve(
            request.ExcludeSkills, request.SkillExclusionMeasurement, intent, taskRef, request.PhaseNumber);

        var areaDecision = await _laneSlots.ResolvePhaseAreaAsync(phase, request.PhaseNumber, request.Area, ct);
        // areaDecision may be null, and then area stays null through the null-conditional call.
        // WithAreaLine still receives the decision as it is.
        var area = areaDecision?.Usable(taskRef, request.PhaseNumber, intent);
        var environment = WithAreaLine(request.Environment, areaDecision);

        // A failed phase-list read does not stop the dispatch here. The failure text travels
        // beside the possibly null list into the chain read and later into the held preparation.
        var (phaseList, phaseListFailure) = await ReadPhaseListAsync(request.TaskNumber, ct);
        var chain = await ReadDependencyChainAsync(request.TaskNumber, request.PhaseNumber, phaseList, ct);
        // Both the dependency gate and the holder gate run before lane resolution, so they run
        // before any reservation is opened.
        RequireDependenciesDone(phase, request.PhaseNumber, intent, chain);
        var foreignHolder = await TurnPhaseHolderGate.RequireAsync(
            _phaseHolders, phase, request.PhaseNumber, intent, request.TakeOverReason, warnings, ct);

        var (lane, laneSelection) = await ResolveDispatchLaneAsync(
            request, phase, intent, area, warnings, ct);
        // The reservation text names the task reference, the phase as F plus its number, and the
        // lane. With no reservation service, reservation is null, and each later use of it is
        // null-conditional.
        using var reservation = _reservations?.Open(ConductorMessages.Text(
            "turn.profile.local.in.use#part.reserved",
            ("address", $"{taskRef} F{request.PhaseNumber}"),
            ("lane", lane)));
        var ready = await RequireDispatchReadyAsync(
            phase, request.PhaseNumber, intent, lane, area, warnings, ct, reservation);
        var laneRole = ready.LaneRole;
        var profileContext = ready.ProfileContext;
        var profile = ready.Profile;

        _laneSlots.RequireLaneParent(ctx.Project, laneRole);
        _laneSlots.RequireSurface(profile);
        var worktreePath = _laneSlots.WorktreePath(ctx.Project, ctx.App, ctx.Module, lane);

        // The callback runs only if ResolveTargetAsync invokes it. It writes the forward text to
        // the interactive console, then reads a required line using the prompt text.
        var resolutionTarget = await Resolutions.ResolveTargetAsync(phase, request.PhaseNumber, request.ResolvesPhase, intent,
            () =>
            {
                interactive.Write(ConductorMessages.Text("turn.resolve.scope.ask#part.forward"));
                return TurnReadLine.ReadRequiredAsync(ConductorMessages.Text(
                    "turn.resolve.scope.ask#part.prompt"));
            }, ct);

        // Exclusion names go into the template only when at least one name is present. An empty or
        // missing exclusion both become null.
        var prepareTemplate = TurnLaneSlots.PrepareTemplateOf(phase, lane, intent, profile) with
        {
            Area = ready.Area,
            ExcludeSkills = skillExclusion?.Names is { Count: > 0 } names ? names : null,
        };
        // The stamp takes the template's already-normalised exclusion, so an empty list and no
        // list give it the same null input.
        var requestedStamp = TurnLaneStamp.Requested(
            phase, intent, laneRole.Role, profile, prepareTemplate.ExcludeSkills);

        var language = await TurnProjectLanguage.ReadAsync(_identity, ctx.Project, ct);
        if (language.Warning is not null) warnings.Add(language.Warning);
        if (SteplessAreaWarning(phase, request.PhaseNumber, intent, area) is { } stepless)
            warnings.Add(stepless);

        var permissions = ResolvePermissions(intent, ctx.Project, lane, laneRole.Role);
        var sessionName = TurnSessionName.Derive(taskRef, request.PhaseNumber, lane);

        // Roster checks, worktree preparation, evidence and the dispatch row all run inside
        // RunInLaneTreeAsync for this path. The launch below runs after it returns.
        var held = await _laneSlots.RunInLaneTreeAsync(worktreePath, () => PrepareHeldDispatchAsync(
            request, phase, ctx, taskRef, intent, lane, laneRole, laneSelection, ready, profile, profileContext,
            worktreePath, resolutionTarget, prepareTemplate, requestedStamp, language, permissions, sessionName,
            environment, phaseList, phaseListFailure, chain, foreignHolder, areaDecision, skillExclusion,
            reservation, refreshed, warnings, ct), ct);

        var message = held.Message;
        TurnBirthReading birth;
        // A pending build job defers the launch and leaves profile and message unchanged. The
        // immediate launch may replace both, and the report then uses the replacements.
        if (held.AwaitingJob is { } awaitingJob)
        {
            birth = ScheduleLaunchAfterBuild(held.DispatchId, sessionName, awaitingJob.Id, profile,
                held.Site, held.ComposeMessage, held.LaunchArgs);
        }
        else
        {
            (birth, profile, message) = await LaunchDispatchNowAsync(held.DispatchId, sessionName, held.Roster,
                held.Site, profile, message, held.Args, held.VerifyStart?.Summary, held.ComposeMessage,
                held.LaunchArgs, refreshed, warnings, ct);
        }

        var laneLaunch = held.Site.LaneLaunch;
        // The coordinator tuple holds path, stage, cwd, warning and allowed repos, in that order.
        // The response message is composed from the final profile.
        return new DispatchTurnReport(
            sessionName, held.DispatchId, lane, worktreePath, intent, taskRef, request.PhaseNumber,
            held.Site.DispatchTarget, laneLaunch.Source, laneLaunch.Evidence,
            held.Resolution.Source, held.Resolution.JournalChannel, held.SettingsPath, held.PermissionMode,
            permissions.AllowedTools, permissions.DisallowedTools, message.Length, birth,
            refreshed, held.Preflight, warnings, message,
            held.Coordinator.Item1, held.Coordinator.Item2, held.Coordinator.Item5,
            profile.Name, NullIfBlank(profile.Model), NullIfBlank(profile.Effort),
            profile.Source, held.Resolution.Return.Address, held.IdentityAge,
            held.Coordinator.Item3, held.Coordinator.Item4, held.VerifyStart,
            profile.Surface, profile.Slot, profile.FallbackReason,
            permissions.AllowedSources, held.WaitCommand, laneSelection, held.AreaChoice,
            held.ReviveCandidate, held.PhaseTakeover, null)
        {
            ResponseMessage = held.ComposeResponse(profile),
        };
    }
}
