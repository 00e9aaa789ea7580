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
    private async Task<HeldIssueDispatch> BeginIssueAsync(DispatchIssueTurnRequest request, CancellationToken ct)
    {
        DispatchRules.RequireComposable(request.Delta, "delta");

        var project = request.Project ?? throw new InvalidOperationException(Err.msg(Err.OperationFailed, ("message", $"The Issue target did not resolve a project for issue {request.IssueRef}.")));
        var work = DispatchValidation.Issue(request.IssueRef);
        var lane = DispatchValidation.Lane(request.Lane);
        var worktreePath = request.WorktreePath;
        if (string.IsNullOrWhiteSpace(worktreePath))
            throw new InvalidOperationException(Err.msg(Err.OperationFailed, ("message", $"The Issue target did not supply a worktree for lane {lane}.")));

        var dispatchTarget = request.Target.Kind switch
        {
            DispatchTargetKind.Coordinator => request.Target.SessionName ?? throw new InvalidOperationException(Err.msg(Err.OperationFailed, ("message", $"The {request.Target.Provider} provider coordinator is not registered."))),
            DispatchTargetKind.Local or DispatchTargetKind.Claude => lane,
            _ => throw new InvalidOperationException(Err.msg(Err.Internal)),
        };
        var profile = TurnExecutionProfile.MergeWithDefaults(request.Profile, request.Provider, request.Target.Model, request.Target.Effort, request.Target.LocalPrivacy);
        var language = ResolveTurnLanguage(request.Target.Language) ?? throw new InvalidOperationException(Err.msg(Err.OperationFailed, ("message", $"The Issue target profile is unavailable for {request.Target}.")));
        if (!TurnPreflight.TargetSupportsInteractiveProfile(request.Target, profile))
            throw new InvalidOperationException(Err.msg(Err.OperationFailed, ("message", $"{profile.Describe()} has no supported interactive frontier adapter for the {request.Target} client.")));
        var prepareTemplate = request.PrepareBase;
        var refreshed = new List<string>();
        var warnings = new List<string>();
        string? app = null;
        var permissions = ResolvePermissions("do", project, lane, prepare.RoleOf(project, lane));
        var profileContext = TurnProfileContext.Managed(profile);
        var laneLaunch = TurnClaudeAccountLaunch.Snapshot(request.Target, profile);

        TurnRecordBinding.IssueWork? binding = null;
        var sessionName = request.Target.SessionName;
        TurnLaneSelection? laneSelection = null;

        return await PrepareHeldAsync();

        async Task<HeldIssueDispatch> PrepareHeldAsync()
        {
            var (open, roster, leakedDesired, _) = await rosters.ReadRosterAsync(guarded: false, ct);
            var openLedger = ledger.ListOpen();
            RequireLaneFree(open, openLedger, leakedDesired, worktreePath, lane, BlockerWait(request.ReturnAddress, request.DisjointTopology, roster));
            RequireIssueFree(project, work.IssueRef, openLedger);

            var (returnLeg, verifyDisplaySession, legResolutionWarning) = TurnReturnLeg.ResolveLeg(request.ReturnAddress, request.DisjointTopology);
            if (legResolutionWarning is not null) warnings.Add(legResolutionWarning);
            var journalChannel = TurnReturnLeg.IssueJournalChannel(verifyDisplaySession, project, work.IssueRef, work.Ordinal);
            var gates = EvaluateCoordinatorGates(returnLeg.Address, dispatchTarget, lane, openLedger, roster, leakedDesired, warnings);
            warnings.AddRange(TurnMessageComposer.DetectCarriedRefs(request.Delta));
            _ = TurnMessageComposer.ComposeIssue(IssueMessageInput(project, work, lane, worktreePath, returnLeg, request, profile, language));
            var (preparedPath, authentication) = await prepare.PrepareForDispatchAsync(worktreePath, forbidManualCheckout: true, prepareTemplate, profile, refreshed, warnings, ct);
            worktreePath = preparedPath;
            var branch = PrepareOrchestrator.BranchName(AppPathResolver.BuildKey(project, app, null), lane);
            await prepare.AlignLaneBaseAsync(
                project, app, variant: null, worktreePath,
                LaneBaseRequest.Unowned(work.IssueRef, branch),
                refreshed, warnings, ct);
            var (appliedModel, appliedEffort, budgetUsd) = ApplyDispatchEnvironment(worktreePath, profile, refreshed, warnings);
            warnings.AddRange(TurnPermissions.Warnings(appliedEffort, permissions));

            var launchContext = new FallbackSite(profileContext, worktreePath, laneLaunch, dispatchTarget, lane, prepareTemplate);
            profile = RequireFrontier(await prepare.EnsureLaunchReadyAsync(launchContext, profile, authentication, refreshed, warnings, ct));
            var dispatchId = TurnDispatchId.Mint();
            var launchPath = worktreePath;
            TurnIssueMessageInput MessageInput(TurnExecutionProfile p) => IssueMessageInput(project, work, lane, launchPath, returnLeg, request, p, language);
            string LaunchBody(TurnExecutionProfile p, string? a) => TurnMessageComposer.ComposeIssue(MessageInput(p));
            string ResponseBody(TurnExecutionProfile p) => TurnMessageComposer.ComposeIssueResponse(MessageInput(p));
            LaunchCommand LaunchArgs(TurnExecutionProfile p, string? b) => TurnLaunchArgs(laneLaunch, sessionName, launchPath, "verify", project, lane, p, b, permissions);
            var body = LaunchBody(profile, null);
            var args = LaunchArgs(profile, body);
            RecordDispatchRow(dispatchId, sessionName,
                TurnOrchestrator.DispatchRowAnchor.OfIssue(project, binding),
                "verify", launchContext, null, returnLeg.Address,
                gates.Item3, profile, body, null, null, null, laneSelection, null);
            return new HeldIssueDispatch(open, verifyDisplaySession, journalChannel, returnLeg.Address, launchContext, gates,
                appliedModel, appliedEffort, budgetUsd, dispatchId, body, args,
                LaunchBody, ResponseBody, LaunchArgs, returnSites.ForReturnLeg(returnLeg.Address, roster));
        }
    }
}
