/*
 * Starts a dispatch for one work item of an issue rather than a phase. The work is picked by
 * ordinal and must be open. Lane, worktree, launch target, profile, language, prepare template and
 * permissions are then derived from the project, the app and the work's stage. A local function
 * does the held part: freedom checks on a fresh roster, the return leg and coordinator gates,
 * forced preparation and alignment to an unowned base, and launch readiness. It ends by recording
 * a dispatch row as verify with an issue anchor, and its delegates let the caller recompose body,
 * response and command for another profile.
 */
using System.Collections.Concurrent;
using PriroTec.AgentCli;
using PriroTec.Conductor.Chat.Bridge;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Release;
using PriroTec.Conductor.Dispatch.Teams;
using PriroTec.Conductor.Dispatch.Teams.Resilience;
using PriroTec.Conductor.Dispatch.Verify;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Issues;
using PriroTec.Conductor.Reports;
using PriroTec.Conductor.Resources;
using PriroTec.Conductor.Service;
using PriroTec.Conductor.Work;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    private sealed partial record TurnVerifyLaunch;

    /// <summary>Begin an issue dispatch: read the live roster, require the lane and the issue free, resolve the return leg, prepare and align the lane's worktree, apply the dispatch environment, and record the dispatch row. The returned hold carries the composed message, its launch recipe and the return-leg site.</summary>
    private async Task<HeldIssueDispatch> BeginIssueAsync(DispatchIssueTurnRequest request, List<string> refreshed,
        List<string> warnings, CancellationToken ct)
    {
        TurnMessageComposer.NormalizeDelta(request.Delta);

        var project = request.Project;
        // Without an issue client this throws before any listing.
        var works = await (_issues ?? throw TurnErrors.IssueClientMissing()).ListIssueWorksAsync(project, request.IssueRef, ct);
        // The not-found error also reports how many works the issue has.
        var work = works.FirstOrDefault(w => w.Ordinal == request.WorkOrdinal)
            ?? throw TurnErrors.IssueWorkNotFound(request.IssueRef, request.WorkOrdinal, works.Count);
        // Only the exact status "open" passes. Any other status is rejected with the work's
        // ordinal and status.
        if (work.Status != "open") throw TurnErrors.IssueWorkNotOpen(work.IssueRef, work.Ordinal, work.Status);
        var (lane, laneSelection) = await ResolveIssueLaneAsync(project, request.App, work, warnings, ct);
        var app = request.App;
        // Issue worktrees use an empty module segment, and the alignment below passes the same
        // empty module.
        var worktreePath = _laneSlots.WorktreePath(project, app, "", lane);

        var laneLaunch = _sessionHost.ResolveLaunch(project, lane);
        var dispatchTarget = laneLaunch.Target.ToString().ToLowerInvariant();
        var profileContext = TurnLaneSlots.IssueProfileContextOf(project, work.Stage, lane);
        var profile = await _laneSlots.ResolveProfileAsync(profileContext, warnings, ct);
        var language = await TurnProjectLanguage.ReadAsync(_identity!, project, ct);
        if (language.Warning is not null) warnings.Add(language.Warning);
        var prepareTemplate = TurnLaneSlots.IssuePrepareTemplateOf(project, app, "", lane, work.Stage, profile);
        // Permissions are resolved with the "do" intent, while the launch command and dispatch row
        // below use "verify".
        var permissions = ResolvePermissions("do", project, lane, _laneSlots.RoleOf(project, lane));

        var binding = new TurnRecordBinding.IssueWork(work.IssueRef, work.Ordinal, work.Stage);
        var sessionName = TurnSessionName.DeriveIssue(work.IssueRef, work.Ordinal, lane);

        return await PrepareHeldAsync();

        async Task<HeldIssueDispatch> PrepareHeldAsync()
        {
            // These names differ from the phase path. open holds the views, roster holds the peers
            // used by BlockerWait, the gates and the wait command, and leakedDesired holds the
            // issues list.
            var (open, roster, leakedDesired, _) = await _sessionHost.ReadRosterAsync(false, ct);
            var openLedger = _ledger.ListOpen();
            RequireLaneFree(open, openLedger, leakedDesired, worktreePath, lane, BlockerWait(request.ReturnAddress, request.DisjointTopology, roster));
            // The issue check runs against the same open-ledger snapshot as the lane check.
            RequireIssueFree(project, work.IssueRef, openLedger);

            var (returnLeg, verifyDisplaySession, legResolutionWarning) = TurnReturnLeg.ResolveLeg(request.ReturnAddress, request.DisjointTopology);
            if (legResolutionWarning is not null) warnings.Add(legResolutionWarning);
            var journalChannel = TurnReturnLeg.IssueJournalChannel(verifyDisplaySession, project, work.IssueRef, work.Ordinal);
            var gates = EvaluateCoordinatorGates(returnLeg.Address, dispatchTarget, lane, openLedger, roster, leakedDesired, warnings);
            warnings.AddRange(TurnMessageComposer.DetectCarriedRefs(request.Delta));
            _ = TurnMessageComposer.ComposeIssue(IssueMessageInput(project, work, lane, worktreePath, returnLeg, request, profile, language));
            // Preparation is always forced with refresh set to true, with no refresh decision as
            // on the phase path. The returned path replaces worktreePath for every later step.
            var (preparedPath, authentication) = await _laneSlots.PrepareForDispatchAsync(worktreePath, true, prepareTemplate, profile, refreshed, warnings, ct);
            worktreePath = preparedPath;
            var branch = PrepareOrchestrator.BranchName(AppPathResolver.BuildKey(project, app, null), lane);
            await _laneSlots.AlignLaneBaseAsync(
                project, app, "", worktreePath,
                LaneBaseRequest.Unowned(work.IssueRef, branch),
                refreshed, warnings, ct);
            var (appliedModel, appliedEffort, budgetUsd) = ApplyDispatchEnvironment(worktreePath, profile, refreshed, warnings);
            warnings.AddRange(TurnPermissions.Warnings(appliedEffort, permissions));

            var launchContext = new FallbackSite(profileContext, worktreePath, laneLaunch, dispatchTarget, lane, prepareTemplate);
            // The launch-ready profile, which may differ from the resolved one, passes through
            // RequireFrontier before use.
            profile = RequireFrontier(await _laneSlots.EnsureLaunchReadyAsync(launchContext, profile, authentication, refreshed, warnings, ct));
            var dispatchId = TurnDispatchId.Mint();
            var launchPath = worktreePath;
            TurnIssueMessageInput MessageInput(TurnExecutionProfile p) => IssueMessageInput(project, work, lane, launchPath, returnLeg, request, p, language);
            string LaunchBody(TurnExecutionProfile p, string? a) => TurnMessageComposer.ComposeIssue(MessageInput(p));
            string ResponseBody(TurnExecutionProfile p) => TurnMessageComposer.ComposeIssueResponse(MessageInput(p));
            LaunchCommand LaunchArgs(TurnExecutionProfile p, string? b) => TurnLaunchArgs(laneLaunch, sessionName, launchPath, "verify", project, lane, p, b, permissions);
            var body = LaunchBody(profile, null);
            var args = LaunchArgs(profile, body);
            // The row carries no counterpart, evidence build, verify job, area or skill exclusion.
            // The third gate element is the coordinator cwd.
            RecordDispatchRow(dispatchId, sessionName,
                TurnOrchestrator.DispatchRowAnchor.OfIssue(project, binding),
                "verify", launchContext, null, returnLeg.Address,
                gates.Item3, profile, body, null, null, null, laneSelection, null);
            return new HeldIssueDispatch(open, verifyDisplaySession, journalChannel, returnLeg.Address, launchContext, gates,
                appliedModel, appliedEffort, budgetUsd, dispatchId, body, args,
                LaunchBody, ResponseBody, LaunchArgs, _waitCommands.ForReturnLeg(returnLeg.Address, roster));
        }
    }
}
