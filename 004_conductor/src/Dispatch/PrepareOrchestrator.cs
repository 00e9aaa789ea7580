/*
 * Prepares a per-lane git worktree for a project app and fronts the lane, identity, sandbox and
 * path services that callers use around that worktree. PrepareAsync checks the request,
 * canonicalizes the surface, resolves the lane and role from the loaded seat config, and derives
 * the repo path, branch and worktree path. It then runs the actual tree setup inside a per-path
 * lock, so setups on the same folder run one at a time. With rejectOpenTurn set, the lane must
 * have no open turn; occupancy warnings are appended to the report message. Most other public
 * members delegate directly to one injected service.
 */
using System.Collections.Concurrent;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Lanes;
using PriroTec.Conductor.Messages;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Dispatch;

public sealed class PrepareOrchestrator
{
    private readonly AppPathResolver _appPathResolver;
    private readonly WorktreeProvisioner _worktreeProvisioner;
    private readonly ILaneSeatStore _laneSeats;
    private readonly LaneTreeLock _laneTreeLock;
    private readonly ILaneTreeStore _laneTrees;
    private readonly LaneTreeOccupants _occupancy;
    private readonly LaneIdentityService _identity;
    private readonly LaneTreeSetup _treeSetup;
    private readonly Sandbox.SandboxSettings _sandbox;

    public PrepareOrchestrator(AppPathResolver appPathResolver, WorktreeProvisioner worktreeProvisioner,
        ILaneSeatStore laneSeats, LaneTreeLock laneTreeLock, ILaneTreeStore laneTrees, LaneTreeOccupants occupancy,
        LaneIdentityService identity, LaneTreeSetup treeSetup, Sandbox.SandboxSettings sandbox)
    {
        _appPathResolver = appPathResolver;
        _worktreeProvisioner = worktreeProvisioner;
        _laneSeats = laneSeats;
        _laneTreeLock = laneTreeLock;
        _laneTrees = laneTrees;
        _occupancy = occupancy;
        _identity = identity;
        _treeSetup = treeSetup;
        _sandbox = sandbox;
    }

    /// <summary>
    /// Default branch when the request gives none; for example appKey "shop" and lane "a" give
    /// "conductor/prepare-shop-a".
    /// </summary>
    public static string BranchName(string appKey, string lane) => "conductor/prepare-" + appKey + "-" + lane;

    /// <summary>
    /// The worktree lives under the provisioner's required root, then the app key folder, then
    /// "prepare-" plus the lane. This same string is the lock key, so it must match what
    /// PrepareAsync locks on.
    /// </summary>
    public string LaneWorktreePath(string project, string app, string module, string lane)
        => Path.Combine(_worktreeProvisioner.RequireRoot(), AppPathResolver.BuildKey(project, app, module), "prepare-" + lane);

    public Task<string> ResolveAppPathAsync(string project, string app, string module, CancellationToken ct)
        => _appPathResolver.ResolveAsync(project, app, module, ct);

    public Task<AppCheckoutResolution> ClassifyAppAsync(string project, string app, string module, CancellationToken ct)
        => _appPathResolver.ClassifyAsync(project, app, module, ct);

    /// <summary>
    /// Returns null when no lane tree is recorded for the path.
    /// </summary>
    public string? LaneKeyId(string worktreePath) => _laneTrees.Find(worktreePath)?.KeyId;
    public LaneTree? FindLaneTree(string worktreePath) => _laneTrees.Find(worktreePath);
    public LanesConfig LaneSeats() => _laneSeats.Load();
    public bool OpenLaneSeat(LaneSeat seat) => _laneSeats.Insert(seat);

    /// <summary>
    /// Agacin su an gormekte oldugu is: izlenen/untracked degisiklik ozeti.
    /// </summary>
    public Task<string> PendingChangesAsync(string worktreePath, CancellationToken cancellationToken)
        => _worktreeProvisioner.PendingChangesAsync(worktreePath, cancellationToken);

    public Task<LaneBaseResult> AlignLaneBaseAsync(string worktreePath, string repoPath, LaneBaseRequest request,
        CancellationToken cancellationToken)
        => _worktreeProvisioner.AlignLaneBaseAsync(worktreePath, repoPath, request, cancellationToken);
    public Task<T> RunInLaneTreeAsync<T>(string worktreePath, Func<Task<T>> action, CancellationToken cancellationToken)
        => _laneTreeLock.RunAsync(worktreePath, action, cancellationToken);

    public void RequireLaneParent(string project, string lane, string role)
        => _identity.RequireLaneParent(project, lane, role);
    public void RejectUnmintedRoutedLane(string project, string lane, string role, string worktree, KeyRevocation? replaced)
        => _identity.RejectUnmintedRoutedLane(project, lane, role, worktree, replaced);
    public bool HasLaneParent(LaneTree tree) => _identity.HasParent(tree);
    public void RequireSurface(string surface) => _sandbox.RequireFor(surface);

    /// <summary>
    /// The surface is checked against the sandbox settings before any identity work, so a rejected
    /// surface leaves the identity untouched.
    /// </summary>
    public async Task<LaneIdentityRefresh> RefreshIdentityAsync(string worktreePath, string surface,
        string editor, CancellationToken cancellationToken = default)
    {
        RequireSurface(surface);
        return await _identity.RefreshIdentityAsync(worktreePath, surface, editor, cancellationToken);
    }

    public Task<KeyRevocation> RevokeLaneKeyAsync(string project, string lane, string keyId, CancellationToken cancellationToken)
        => _identity.RevokeLaneKeyAsync(project, lane, keyId, cancellationToken);

    public KeyRevocation? AlreadyRevoked(string keyId) => _identity.AlreadyRevoked(keyId);

    public async Task<PrepareReport> PrepareAsync(PrepareRequest request, CancellationToken cancellationToken = default,
        bool rejectOpenTurn = false)
    {
        if (string.IsNullOrWhiteSpace(request.Project))
            throw ConductorException.Rejected("prepare.project.required",
                ConductorMessages.Text("lane.prepare.project.required"));
        if (string.IsNullOrWhiteSpace(request.Lane))
            throw ConductorException.Rejected("prepare.role.required",
                ConductorMessages.Text("lane.prepare.role.required"));
        // A blank surface becomes null instead of being canonicalized, and that null is still
        // passed to the sandbox check.
        var surface = string.IsNullOrWhiteSpace(request.Surface)
            ? null
            : ExecutionProfileVocabulary.CanonicalSurfaceWire("prepare", request.Surface);
        RequireSurface(surface);

        // Only the project is trimmed here; the lane is handed to LaneRoleResolver as given, and
        // its resolved lane and role are used from then on.
        var project = request.Project.Trim();
        var lanes = _laneSeats.Load();
        var launchDefaults = _treeSetup.LaunchDefaults();
        var laneRole = LaneRoleResolver.Resolve(lanes, project, request.Lane);
        var lane = laneRole.Lane;
        var role = laneRole.Role;
        // A disabled seat is rejected before any path resolution or locking. A lane with no seat
        // entry does not match this pattern and continues.
        if (lanes.Find(project, lane) is { IsDisabled: true })
            throw ConductorException.Rejected("prepare.lane.disabled", ConductorMessages.Text("lane.prepare.disabled",
                ("project", project), ("lane", lane), ("evidence", lanes.FileEvidence), ("where", LaneSeatLedger.Home)));
        // These values are computed outside the lock, so two concurrent calls for the same lane
        // both resolve paths and only then queue on the tree lock.
        var appKey = AppPathResolver.BuildKey(project, request.App, request.Module);
        var repoPath = await _appPathResolver.ResolveAsync(project, request.App, request.Module, cancellationToken);
        // An explicit branch is trimmed by NullIfBlank; a blank one falls back to the generated
        // name.
        var branch = NullIfBlank(request.Branch) ?? BranchName(appKey, lane);
        var path = LaneWorktreePath(project, request.App, request.Module, lane);
        // klasor-bazli mutex: ayni lane/app icin kurulum/idempotency ayni agacta serilir.
        return await _laneTreeLock.RunAsync(path, () => PrepareTreeAsync(request, rejectOpenTurn, project, laneRole, lanes, launchDefaults, surface, repoPath, branch, path, cancellationToken), cancellationToken);
    }

    private async Task<PrepareReport> PrepareTreeAsync(PrepareRequest request, bool rejectOpenTurn, string project, LaneRole laneRole, LanesConfig lanes, LaunchDefaults launchDefaults, string surface, string repoPath, string branch, string path, CancellationToken cancellationToken)
    {
        // The open-turn check runs inside the tree lock, so the occupancy read and the setup that
        // follows are not interleaved with another prepare on the same folder. Without the flag,
        // the gate is an empty list.
        var openTurnGate = rejectOpenTurn
            ? await RequireLaneFreeAsync(path, cancellationToken)
            : [];
        var report = await _treeSetup.PrepareTreeAsync(request, project, laneRole, lanes, launchDefaults, surface, repoPath, branch, path, cancellationToken);
        // With no warnings, the report is returned unchanged. Otherwise each warning adds one
        // formatted part to the end of the message; two warnings give two parts.
        return openTurnGate.Count == 0 ? report : report with
        {
            Message = report.Message + string.Concat(openTurnGate.Select(w => ConductorMessages.Text("lane.prepare.message#part.open.turn.gate", ("detail", w)))),
        };
    }

    /// <summary>
    /// Turns a lane with any open turn into a conflict error, so the setup never runs. When the
    /// lane is free, it returns only the warning texts.
    /// </summary>
    private async Task<IReadOnlyList<string>> RequireLaneFreeAsync(string worktreePath, CancellationToken cancellationToken)
    {
        var (open, warnings) = await _occupancy.ReadAsync(worktreePath, cancellationToken);
        if (open.Count == 0) return warnings.Select(w => w.Text).ToList();
        // The message joins each open turn's description with "; " so every holder of the tree is
        // named.
        throw ConductorException.Conflict("prepare.lane.turn.open",
            $"'{worktreePath}' agacini tutan tur var ({string.Join("; ", open.Select(o => o.Describe))}). Hazirlik " +
            "agaca yeni PAT yazar ve onceki kimligi iptal eder; agaci tutan turun PAT'i iptal edilir ve tur kimliksiz kalirdi. Ortam KURULMADI. Care: " +
            "turu close_turn(<ilk alan>) ile kapat, sonra yeniden hazirla.");
    }

    /// <summary>
    /// Trims non-blank values, so "  main " becomes "main", while null, empty or whitespace gives
    /// null.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
