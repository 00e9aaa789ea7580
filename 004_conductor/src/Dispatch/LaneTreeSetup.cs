using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Cli.Messages;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Lanes;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Sandbox;
using Microsoft.Extensions.Options;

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
        // The ledger stamp the agent will be called by - decided first, so the
        // token is minted for the branch the agent will actually work.
        LaneIdentity laneIdentity = identity.Decide(project, request.LaneId, branch);
        // The branch the agent will actually WORK on.
        string workBranch = laneIdentity.Branch is { Length: > 0 } id ? id : branch;
        WorktreeInfo worktree = await worktreeProvisioner.CreateAsync(project, repoPath, workBranch, path, cancellationToken);
        ProfileSelector selector = ProfileSelector.Parse(request.Profile);
        // "none" is the deliberate plain surface (a read/research lane): no
        // leased pin, no token.
        AgentPatLease? lease = surface == LanePatLeaser.SurfaceNone
            ? null
            : await identity.MintForLaneAsync(project, laneRole.Role, branch, request.Claim, laneIdentity, cancellationToken);
        IReadOnlyList<string> clearedCred = identity.RevokeLeftoverCredentialFiles(worktree);

        LaneName? lane = request.LaneId is { Length: > 0 } stamp ? new LaneName(stamp) : null;
        ProfileBootstrap? bootstrap = request.Bootstrap is { Length: > 0 } script
            ? new ProfileBootstrap(script, repoPath, worktree.Path, worktree.CreatedBranch ?? branch)
            : null;
        // The tree's lanes.json is stamped from the authoritative roster, not
        // the bare role, so a named review seat pins instead of defaulting.
        LanesConfig treeLanes = LanesConfig.StampForLane(lanes, laneRole.Lane, laneRole.Role, request.Model);
        // A failed sync (a live `copilot` holding the profile dir) must not
        // strand the lane: the worktree is already up and the token already
        // minted. Write an empty pin instead of no pin, and report it.
        string? syncWarning = null;
        try
        {
            await profileSyncRunner.SyncAsync(worktree.Path, selector, treeLanes, request.WithOverlay, cancellationToken, request.WithBuiltinMap, lane, bootstrap);
            await profileSyncRunner.PostRunAsync(worktree.Path);
        }
        catch
        {
            await profileSyncRunner.EnsureConfigFileAsync(worktree.Path);
            syncWarning = "The project profile could not be copied in (its folder is likely held by a running " +
                          "copilot process). A tree MCP config was written regardless, so the " +
                          (lease is null
                              ? "agent starts with Dev-only trust (no token was leased either, so no credential " +
                                "injection is at risk)."
                              : "agent keeps the They'll-have-identity leased token - the token rides in the " +
                                "rootfile (tree-root creds, doc/creds-root.md) and the lease revokes when " +
                                "the reset token retires.");
        }
        // The agent's service URL carries the destination lane so the
        // listener routes the socket to the right token.
        string? laneMcpUrl = laneIdentity.Name is { } agentLane ? $"{options.Value.McpUrl}?lane={agentLane}" : null;
        int outcome;
        List<string> mcpSkipped = [];
        switch (surface)
        {
            case LanePatLeaser.SurfaceSandbox:
                outcome = Math.Sign(writeSandboxConfig(worktree.ConfigRoot));
                break;
            default:
                if (surface.Contains(',', StringComparison.Ordinal) && laneMcpUrl is not null)
                {
                    // A renderer failure skips the seat; the rung carries on
                    // with what it has.
                    ProfileSyncRunner.McpPlan plan;
                    try { plan = await profileSyncRunner.PrepareMcpPlanAsync(project, worktree.Path, worktree.CreatedBranch ?? branch, laneIdentity.Name, cancellationToken); }
                    catch (Exception ex) { plan = ProfileSyncRunner.McpPlan.Skipped($"lane MCP seat: {ex.Message}"); }
                    outcome = Math.Sign(profileSyncRunner.WriteMcpConfig(worktree.ConfigRoot, plan, laneMcpUrl));
                    if (plan.SkipReason is { Length: > 0 } planReason)
                        mcpSkipped.Add(planReason);
                }
                else
                {
                    outcome = 0;
                }
                break;
        }
        // Without a lane route, only the demo surfaces go on without a seat.
        if (laneMcpUrl is null && surface is not (LanePatLeaser.SurfaceSandbox or ProfileSyncRunner.DemoOlibLane))
        {
            outcome = ProfileSyncRunner.WroteNone;
            mcpSkipped.Add(string.Format(LaneMessages.ConductorLaneSeatSkipped, laneRole.Lane));
        }
        string? configNote = outcome switch
        {
            ProfileSyncRunner.WroteNew => null,
            ProfileSyncRunner.WroteRepair => LaneMessages.McpConfigRepaired,
            ProfileSyncRunner.WroteNone => LaneMessages.McpConfigSkipped,
            _ => LaneMessages.McpConfigKept
        };
        LowPrivIven iven = request.WithIven ? new LowPrivIven(null) : new LowPrivIven(PreserveIven: false);
        await laneTrees.PutAsync(new LaneTree(project, laneRole.Lane, laneRole.Role, lease?.Id ?? default, worktree.Path, worktree.CreatedBranch ?? branch, surface, request.Profile, request.Model,
            ProfileSyncRunner.DottedOptionalSubtree, Skills: [], EncryptionScheme.None, iven, request.CreatedBy, Action: "lane.id.prepared", TreeVisibility.FromLease(lease)), cancellationToken);
        // A failed sandbox-guide write is non-fatal: the tree and the ledger
        // row are already up.
        if (surface == LanePatLeaser.SurfaceSandbox && sandboxGuide is not null)
        {
            try { await sandboxGuide.WriteAsync(worktree.Path, cancellationToken); }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
        string message = ComposeMessage(project, laneRole, lease, surface, worktree, clearedCred, treeLanes.LastReplaced,
            laneMcpUrl, mcpSkipped);
        if (syncWarning is not null)
            message += $" {syncWarning}";
        // Sandbox-default is a fact the agent acts on.
        string? critical = lease is not null && surface == LanePatLeaser.SurfaceSandbox
            ? PriroTec.Conductor.Mcp.ExecuteTool.SandboxLaneWarning
            : null;
        return new PrepareReport(project, laneRole.Lane, laneRole.Role, worktree.Path, worktree.CreatedBranch ?? branch, lease?.Id ?? string.Empty, lease?.CreatedAtUnixNanos ?? 0L, iven, PrepareReport.SurfacesThroughAuthority, selector.ToString(), laneIdentity.Name, message, Critical: critical);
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
