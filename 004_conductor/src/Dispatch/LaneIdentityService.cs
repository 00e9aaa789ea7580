using System.Runtime.ExceptionServices;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Sandbox;
using PriroTec.Conductor.Settings.Provisioning;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// Produces, refreshes, and revokes a lane's PAT-backed identity. A lane
/// that cannot obtain its identity is refused by name. A refreshed entry
/// re-mints, and a replaced key is revoked.
/// </summary>
public sealed class LaneIdentityService
{
    private readonly AgentCredentialService _credentials;
    private readonly ProfileSyncRunner _profileSyncRunner;
    private readonly ILaneSeatStore _laneSeats;
    private readonly ILaneTreeStore _laneTrees;
    private readonly LaneTreeLock _laneTreeLock;
    private readonly IOptions<ConductorOptions> _options;
    private readonly ITurnLedger _ledger;
    private readonly ISandboxKeyQuiescer _sandboxJobs;

    /// <summary>The credential service mints and revokes lane keys, the
    /// sync runner writes the client configuration, and the lane store
    /// records the resulting key so that a later revocation can find it.</summary>
    public LaneIdentityService(AgentCredentialService credentials, ProfileSyncRunner profileSyncRunner, ILaneSeatStore laneSeats, ILaneTreeStore laneTrees, LaneTreeLock laneTreeLock, IOptions<ConductorOptions> options, ITurnLedger ledger = null, ISandboxKeyQuiescer sandboxJobs = null)
    {
        _credentials = credentials;
        _profileSyncRunner = profileSyncRunner;
        _laneSeats = laneSeats;
        _laneTrees = laneTrees;
        _laneTreeLock = laneTreeLock;
        _options = options;
        _ledger = ledger;
        _sandboxJobs = sandboxJobs;
    }

    /// <summary>
    /// Mints a lane's own identity.
    /// </summary>
    public Task<AgentPatLease> MintForLaneAsync(string project, string lane, string role, CancellationToken cancellationToken)
    {
        return _credentials.MintForLaneAsync(project, lane, role, cancellationToken);
    }

    /// <summary>
    /// Whether a lane's parent credential is present for the role the lane
    /// is filed under.
    /// </summary>
    public bool HasParent(LaneTree tree)
    {
        if (tree != null)
        {
            var project = tree.Project;
            if (project != null && project.Length > 0)
            {
                var lane = tree.Lane;
                if (lane != null && lane.Length > 0)
                {
                    return _credentials.HasParent(project, RoleOf(tree, project, lane));
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The role a lane is filed under: the tree's own stamped role when
    /// present, falling back to the seat-ledger role.
    /// </summary>
    private string RoleOf(LaneTree tree, string project, string lane)
    {
        return (tree.Stamp?.Role) ?? LaneRoleResolver.Resolve(_laneSeats.Load(), project, lane).Role;
    }

    /// <summary>
    /// Refuses a lane whose parent credential is missing.
    /// </summary>
    /// <param name="project">The lane's project.</param>
    /// <param name="lane">The lane name.</param>
    /// <param name="role">The role the lane is filed under.</param>
    public void RequireLaneParent(string project, string lane, string role)
    {
        // A lane without an MCP URL carries no caller identity, so no
        // parent is required for it.
        if (new LaneRoute(project, lane).UrlOn(_options.Value.McpBaseUrl) == null)
        {
            return;
        }
        if (_credentials.HasParent(project, role))
        {
            return;
        }
        var slot = CredentialSlot.Parent(project, role).Key;
        throw ConductorException.Rejected(code: ParentMissingCode, message: ConductorMessages.Text(ParentMissingCode, ("project", project), ("lane", lane), ("role", role), ("slot", slot)), extensions: ErrorParams.Of(new (string, object)[] { ("project", project), ("lane", lane), ("role", role), ("slot", slot) }));
    }

    /// <summary>
    /// Refuses a routed lane whose identity rewrite completed without a key,
    /// naming the state of the key it replaced.
    /// </summary>
    public void RejectUnmintedRoutedLane(string project, string lane, string role, string worktree, KeyRevocation replaced)
    {
        if (new LaneRoute(project, lane).UrlOn(_options.Value.McpBaseUrl) == null)
        {
            return;
        }
        var slot = CredentialSlot.Parent(project, role).Key;
        var unrevokedKeyId = replaced != null && !replaced.Revoked && !replaced.AlreadyRevoked ? replaced.KeyId : null;
        var previous = replaced is null
            ? ConductorMessages.Text("turn.dispatch.lane.parent.lost#part.previous.none")
            : unrevokedKeyId is null
                ? ConductorMessages.Text("turn.dispatch.lane.parent.lost#part.previous.closed", ("detail", replaced.Detail))
                : ConductorMessages.Text("turn.dispatch.lane.parent.lost#part.previous.alive", ("detail", replaced.Detail));
        throw ConductorException.Rejected(code: ParentLostCode, message: ConductorMessages.Text(ParentLostCode, ("project", project), ("lane", lane), ("role", role), ("slot", slot), ("worktree", worktree), ("previous", previous)), extensions: ErrorParams.Of(new (string, object)[] { ("project", project), ("lane", lane), ("role", role), ("slot", slot), ("worktree", worktree), ("unrevokedKeyId", unrevokedKeyId) }));
    }

    /// <summary>
    /// The refusal raised when a lane parent credential is absent.
    /// </summary>
    public const string ParentMissingCode = "turn.dispatch.lane.parent.missing";

    /// <summary>
    /// The refusal raised when a routed lane's rewrite produced no key.
    /// </summary>
    public const string ParentLostCode = "turn.dispatch.lane.parent.lost";

    /// <summary>
    /// Clears a stale identity surface from a worktree, returning what was removed.
    /// </summary>
    public IReadOnlyList<string> ClearStaleSurface(string worktreePath)
    {
        return _credentials.ClearStaleSurface(worktreePath);
    }

    /// <summary>
    /// Re-issues a lane's identity — a new minted key (revoking the prior
    /// one) and a rewrite of the client configuration the entry's editor
    /// reads. Refused when the parent credential no longer mints.
    /// </summary>
    public Task<LaneIdentityRefresh> RefreshIdentityAsync(string worktreePath, string surface, string editor, CancellationToken cancellationToken = default)
    {
        // The whole read → mint → write → record sequence runs inside the
        // worktree's lane lock.
        return _laneTreeLock.RunAsync<LaneIdentityRefresh>(worktreePath, async () => {
            var tree = _laneTrees.Find(worktreePath);
            if (tree is not null)
            {
                var project = tree.Project;
                if (project is not null && project.Length > 0)
                {
                    var lane = tree.Lane;
                    if (lane is not null && lane.Length > 0)
                    {
                        var normalizedSurface = !string.IsNullOrWhiteSpace(surface) ? ExecutionProfileVocabulary.CanonicalSurfaceWire(ConductorMessages.Text("surface.unknown#part.where.identity.refresh"), surface) : "mcp";
                        var route = new LaneRoute(project, lane).UrlOn(_options.Value.McpBaseUrl);
                        var planned = ProfileSyncRunner.PlanMcp(editor, true, route != null, normalizedSurface);
                        if (ProfileSyncRunner.IdentityInLaneOnly(planned) && ProfileSyncRunner.IdentityTargetMissing(planned) != null)
                        {
                            return null;
                        }

                        var role = RoleOf(tree, project, lane);
                        var minted = await _credentials.MintForLaneAsync(project, lane, role, cancellationToken);
                        if (minted is null)
                        {
                            throw ConductorException.Rejected(code: "lane.identity.refresh.no.parent", message: ConductorMessages.Text("lane.identity.refresh.no.parent", ("reason", AgentCredentialService.SkippedReason(project, role))), extensions: ErrorParams.Of(new (string, object)[] { ("project", project), ("role", role), ("reason", AgentCredentialService.SkippedReason(project, role)) }));
                        }
                        try
                        {
                            await _profileSyncRunner.WriteAgentIdentityAsync(worktreePath, editor, minted.Token, normalizedSurface, cancellationToken, route);
                        }
                        catch (Exception ex)
                        {
                            _ = await minted.RevokeNowAsync();
                            ExceptionDispatchInfo.Capture(ex).Throw();
                            throw;
                        }

                        _laneTrees.UpdateKey(worktreePath, minted.KeyId, minted.ExpiresAtUtc);
                        var previousKey = tree.KeyId;
                        var revocation = !string.IsNullOrEmpty(previousKey) && previousKey != minted.KeyId ? await RevokeKeyAsync(project, role, previousKey, cancellationToken) : null;
                        return new LaneIdentityRefresh(minted.KeyId, tree.KeyId, revocation, minted, Written(planned));
                    }
                }
            }
            // A worktree with no recorded lane is refused explicitly.
            throw ConductorException.Rejected(code: "lane.identity.refresh.unrecorded", message: ConductorMessages.Text("lane.identity.refresh.unrecorded", ("worktree", worktreePath)), extensions: ErrorParams.Of(new (string, object)[] { ("worktree", worktreePath) }));
        }, cancellationToken);
    }

    private static string Written(ProfileSyncRunner.McpPlan plan)
    {
        string wire;
        if (plan.ApiEditors != null)
        {
            if (plan.LaneEditors != null)
            {
                wire = ConductorMessages.Text("lane.identity.refresh.written#api.and.lane", ("server", "conductor-lane"));
            }
            else
            {
                wire = ConductorMessages.Text("lane.identity.refresh.written#api");
            }
        }
        else
        {
            wire = ConductorMessages.Text("lane.identity.refresh.written#lane", ("server", "conductor-lane"));
        }
        return wire;
    }

    /// <summary>
    /// Revokes a lane's key under the role the lane is filed under in the
    /// seat ledger.
    /// </summary>
    public Task<KeyRevocation> RevokeLaneKeyAsync(string project, string lane, string keyId, CancellationToken cancellationToken)
    {
        var filed = LaneRoleResolver.Resolve(_laneSeats.Load(), project, lane);
        return RevokeKeyAsync(project, filed.Role, keyId, cancellationToken);
    }

    /// <summary>
    /// The outcome for a key whose revocation is already on record, or
    /// <see langword="null"/> when the key was never revoked here.
    /// </summary>
    public KeyRevocation AlreadyRevoked(string keyId)
    {
        if (_laneTrees.FindKeyRevokedAt(keyId) is not null)
        {
            return KeyRevocation.AlreadyRevokedOf(keyId);
        }
        return null;
    }

    /// <summary>
    /// Revokes a key. An already revoked key is reported as an outcome
    /// (<see cref="AlreadyRevoked"/>), so retrying an interrupted close
    /// completes.
    /// </summary>
    /// <remarks>
    /// <para>Before the revocation, sandbox work running under the key is
    /// quiesced (<see cref="ISandboxKeyQuiescer"/>); its descriptions ride
    /// <see cref="KeyRevocation.Jobs"/> and are appended to the detail.</para>
    /// <para>A successful revocation is stamped on the lane store and the
    /// turn ledger; a failed one reopens sandbox admission for the key.</para>
    /// </remarks>
    public async Task<KeyRevocation> RevokeKeyAsync(string project, string role, string keyId, CancellationToken cancellationToken)
    {
        var already = AlreadyRevoked(keyId);
        if (already is not null)
        {
            return already;
        }

        IReadOnlyList<string> jobs = _sandboxJobs == null
            ? Array.Empty<string>()
            : await _sandboxJobs.QuiesceKeyAsync(keyId, cancellationToken);

        var revocation = await _credentials.RevokeAsync(project, role, keyId, cancellationToken);
        if (revocation.Revoked)
        {
            var now = DateTimeOffset.UtcNow;
            _laneTrees.MarkKeyRevoked(keyId, now);
            _ledger?.MarkKeyRevoked(keyId, now);
        }
        else
        {
            _sandboxJobs?.ReopenAdmission(keyId);
        }

        if (jobs.Count != 0)
        {
            return revocation with
            {
                Detail = string.Concat(revocation.Detail, "; ", string.Join("; ", jobs)),
                Jobs = jobs,
            };
        }
        return revocation;
    }
}
