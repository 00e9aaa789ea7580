using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Cli.Messages;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Lanes;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Sandbox;
using Microsoft.Extensions.Options;
// Yuzey adlari (none, sandbox) ExecutionProfileVocabulary'dedir.
using PriroTec.Conductor.Dispatch.Profiles;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// Brings an identity's two isolation surfaces up - each isolates one thing
/// the other cannot.
///
/// The worktree is the CODE surface: tree path plus git-index skip flags. No
/// credential file is left behind in it: a `.env` or a token file planted in
/// a repo is a token the agent never leased.
///
/// The tree is the CONFIGURATION surface: profile/config copied in, the
/// branch the agent will work, the PAT leased for that branch and the MCP
/// config the agent reaches the conductor through.
///
/// A worktree that will not come up is a hard stop. A declined or broken
/// credential mint is NOT a stop: the agent still gets the tree, minus the
/// token, and the skip reason is reported.
/// </summary>
public sealed partial class LaneTreeSetup(WorktreeProvisioner worktreeProvisioner, ProfileSyncRunner profileSyncRunner, LaneIdentityService identity, ILaneTreeStore laneTrees, LaneCliAuthCheck cliAuth, IOptions<ConductorOptions> options, SandboxGuideService? sandboxGuide = null)
{
    /// <summary>
    /// The launch defaults in force right now - what a lane-launched agent
    /// will run with.
    /// </summary>
    public LaunchDefaults LaunchDefaults() => cliAuth.Defaults();

    public async Task<PrepareReport> PrepareTreeAsync(PrepareRequest request, string project, LaneRole laneRole, LanesConfig lanes, LaunchDefaults launchDefaults, string surface, string repoPath, string branch, string path, CancellationToken cancellationToken)
    {
        // The lane route the agent will be called by - decided first, so the
        // token is minted for the lane the agent will actually work.
        string? laneMcpUrl = new LaneRoute(project, laneRole.Lane).UrlOn(options.Value.McpBaseUrl);
        WorktreeInfo worktree = await worktreeProvisioner.ProvisionAsync(repoPath, path, branch, null, laneRole.Role, request.Scope, request.Area, cancellationToken);
        ProfileSelector selector = new(laneRole.Role, request.WorkType, request.Scope, request.Stack, request.ModelTier, request.ExcludeSkills);
        LaneTree? previous = laneTrees.Find(worktree.Path);
        // "none" is the deliberate plain surface (a read/research lane): no
        // leased pin, no token.
        AgentPatLease? lease = surface == ExecutionProfileVocabulary.SurfaceNone
            ? null
            : await identity.MintForLaneAsync(project, laneRole.Lane, laneRole.Role, cancellationToken);
        IReadOnlyList<string> clearedCred = identity.ClearStaleSurface(worktree.Path);
        // A failed sync (a live `copilot` holding the profile dir) must not
        // strand the lane: the worktree is already up and the token already
        // minted. Report it.
        string? syncWarning = null;
        ProfileSyncRunner.McpPlan? plan = null;
        List<string> mcpSkipped = [];
        try
        {
            // editors verilmezse McpPlan gibi claude-code varsayilir.
            plan = await profileSyncRunner.PrepareAsync(selector, worktree.Path, request.Editors ?? Profiles.ExecutionProfileVocabulary.ClaudeCode, lease?.Token, surface, laneMcpUrl, cancellationToken, project);
            mcpSkipped.AddRange(plan.Skipped);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            syncWarning = "The project profile could not be copied in (its folder is likely held by a running " +
                          "copilot process: " + ex.Message + "), so the " +
                          (lease is null
                              ? "agent starts with Dev-only trust (no token was leased either, so no credential " +
                                "injection is at risk)."
                              : "agent keeps the They'll-have-identity leased token - the token rides in the " +
                                "rootfile (tree-root creds, doc/creds-root.md) and the lease revokes when " +
                                "the reset token retires.");
        }
        // Without a lane route, only the sandbox surface goes on without a seat.
        if (laneMcpUrl is null && surface is not ExecutionProfileVocabulary.SurfaceSandbox)
            mcpSkipped.Add(string.Format(LaneMessages.ConductorLaneSeatSkipped, laneRole.Lane));
        // The key the tree carried before is revoked once the new one is on record.
        laneTrees.Record(new LaneTreeRecord(worktree.Path, project, request.App, request.Module, laneRole.Lane, lease?.KeyId,
            DateTimeOffset.UtcNow, selector, await worktreeProvisioner.HeadAsync(worktree.Path, cancellationToken), lease?.ExpiresAtUtc));
        KeyRevocation? replaced = previous?.KeyId is { Length: > 0 } oldKey && oldKey != lease?.KeyId
            ? await identity.RevokeKeyAsync(project, laneRole.Role, oldKey, cancellationToken)
            : null;
        // A failed sandbox-guide write is non-fatal: the tree and the ledger
        // row are already up. Yuzey bir kumedir (mcp,sandbox): sandbox uyesi olan her seride yazilir.
        if (surface?.Split(',').Contains(ExecutionProfileVocabulary.SurfaceSandbox) == true && sandboxGuide is not null)
        {
            try { await sandboxGuide.WriteLocalAsync(worktree.Path, laneRole.Role, cancellationToken); }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
        (LaneLaunch launch, AuthProbeResult auth) = await cliAuth.ProbeAsync(launchDefaults, lanes, project, laneRole.Lane, cancellationToken);
        string message = ComposeMessage(project, laneRole, lease, surface, worktree, clearedCred, replaced,
            laneMcpUrl, mcpSkipped);
        if (plan is null || (plan.ApiEditors is null && plan.LaneEditors is null))
            message += LaneMessages.McpConfigSkipped;
        if (syncWarning is not null)
            message += $" {syncWarning}";
        // Sandbox-default is a fact the agent acts on (PrepareReport'ta Critical alani yok: mesaja eklenir).
        if (lease is not null && surface == ExecutionProfileVocabulary.SurfaceSandbox)
            message += " " + PriroTec.Conductor.Mcp.ExecuteTool.SandboxLaneWarning;
        return new PrepareReport(project, request.App, laneRole.Lane, laneRole.Role, worktree.Path, worktree.Branch, lease is not null, lease?.KeyId ?? string.Empty, message,
            worktree.Identity, auth.LoggedIn, auth.Failure, launch.Target.ToString(), laneRole.Source, laneRole.Evidence, worktree.SparseDisabled, replaced);
    }

    /// <summary>
    /// The one composer of the prepare response - the human-scannable
    /// account of what the prepare did.
    /// </summary>
    private static string ComposeMessage(string project, LaneRole laneRole, AgentPatLease? lease, string surface, WorktreeInfo worktree, IReadOnlyList<string> clearedCred, KeyRevocation? replaced,
        string? laneMcpUrl, IReadOnlyList<string> mcpSkipped)
    {
        string laneNote = string.Equals(laneRole.Lane, laneRole.Role, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : ConductorMessages.Text("lane.prepare.message#part.lane.note", ("lane", laneRole.Lane), ("role", laneRole.Role), ("source", laneRole.Source));
        string message = lease is null
            ? ConductorMessages.Text("lane.prepare.message#no.pat", ("reason", AgentCredentialService.SkippedReason(project, laneRole.Role)), ("laneNote", laneNote))
            : surface switch
            {
                // The surface decides where the token matters at all; a
                // surface without a route says it out loud.
                "none" when laneMcpUrl is not null => ConductorMessages.Text("lane.prepare.message#none", ("server", "conductor-lane")),
                "sandbox" when laneMcpUrl is not null => ConductorMessages.Text("lane.prepare.message#sandbox", ("server", "conductor-lane")),
                "none" or "sandbox" => ConductorMessages.Text("lane.prepare.message#no.route", ("surface", surface), ("server", "conductor-lane")),
                // A combined surface has a mint AND a route.
                _ when surface?.Contains(',') == true && laneMcpUrl is not null => ConductorMessages.Text("lane.prepare.message#combined",
                    ("surface", surface), ("server", "conductor-lane")),
                _ => ConductorMessages.Text("lane.prepare.message#mcp")
            };
        string? warning = worktree.SyncSkipReason;
        if (warning is { Length: > 0 })
            message += ConductorMessages.Text("lane.prepare.message#part.warning", ("warning", warning));
        if (clearedCred.Count > 0)
            message += ConductorMessages.Text("lane.prepare.message#part.cred.cleared", ("files", string.Join(", ", clearedCred)));
        if (replaced is not null)
            message += replaced.Revoked
                ? ConductorMessages.Text("lane.prepare.message#part.key.revoked", ("detail", replaced.Detail))
                : replaced.AlreadyRevoked
                    ? ConductorMessages.Text("lane.prepare.message#part.key.already", ("detail", replaced.Detail))
                    : ConductorMessages.Text("lane.prepare.message#part.key.not.revoked", ("detail", replaced.Detail));
        if (laneMcpUrl is null)
            message += ConductorMessages.Text("lane.prepare.message#part.no.lane.route");
        foreach (string skipped in mcpSkipped)
            message += ConductorMessages.Text("lane.prepare.message#part.warning", ("warning", skipped));
        if (worktree.Identity?.SkipReason is { Length: > 0 } identitySkip)
            message += ConductorMessages.Text("lane.prepare.message#part.identity.skipped", ("reason", identitySkip));
        return message;
    }

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
