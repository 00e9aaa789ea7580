using System.ComponentModel;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Clients;
using ModelContextProtocol.Server;

namespace PriroTec.Conductor.Mcp;

/// <summary>Lane cone: the cone-sync tool on the hidden lane MCP server port. No project/branch/path
/// parameter: the tree comes from the endpoint's route (ConductorMcpRoutes), the cone from the phase's
/// (app,scope) key; bare ref is resolved from the live record, the address must match an open turn
/// on the lane.</summary>
[McpServerToolType]
public class LaneConeTools
{
    private readonly LaneBuildRequests _requests;
    private readonly IHttpContextAccessor _http;
    private readonly ITaskServerClient _taskServer;

    public const string SyncLaneConeName = "sync_lane_cone";

    public LaneConeTools(LaneBuildRequests requests, IHttpContextAccessor http, ITaskServerClient taskServer)
    {
        _requests = requests;
        _http = http;
        _taskServer = taskServer;
    }

    [Description(
        """
        Rebuilds the lane's sparse cone from the
        cone map (setting Conductor:Worktree:ScopesFile) in the tree's HEAD commit: its paths come down to disk. An edit in the working copy does NOT change the cone. The cone is resolved at
        lane setup; a path that enters HEAD later is not in the tree without this call.
        MOVE FLOW: git mv --sparse <old> <new>. If the new path is inside the phase's cone in the HEAD map, this call
        brings it to disk. If it is outside that cone the map must change: pass the change to the principal, it is
        written with Apply in the Code areas wizard ({@place.projects.code-areas}); once that commit is in the lane's
        HEAD, call sync_lane_cone.
        MISSING ROOT FOLDER: narrowed lanes get root files, not root folders; an $unowned root folder without the
        materialize flag is in no narrowed lane and this call does not bring it. Report the folder to the principal
        with the step: Code areas wizard > Project wizard, "download into every lane" on the folder's $unowned row,
        then Apply; once that commit is in HEAD, call sync_lane_cone.
        ADDS, NEVER DROPS: nothing is removed; an old path leaves the set at the next lane preparation.
        Response: added (paths added now), sparse_paths (full set after the call), no_op (filled = nothing changed,
        with the reason). No-op: the tree is not sparse; no map in HEAD; no record for the phase's (app, scope)
        or an empty cone -- the cone is not touched, sparse is not turned off. Errors: worktree.sparse.failed (git),
        worktree.sparse.unreadable, worktree.scopes.unreadable (map in HEAD).
        YOU DO NOT CHOOSE THE TREE: the tree comes from this MCP endpoint's ROUTE, the cone from the phase's (app,
        scope) key. The address passes the request_build gate (build.lane.address.mismatch); in a prefixed project a
        bare number task_ref is rejected (task.ref.bare.number).
        Example: task_ref='ABC-7', phase_number=6.
        Do NOT pass a path: the tool takes none. Do NOT edit or commit the cone map in
        the lane to widen the cone: a map change goes through the principal's Apply path.
        """)]
    [McpServerTool(Name = SyncLaneConeName, UseStructuredContent = true)]
    public async Task<ConeSyncResult> SyncLaneConeAsync(
        [Description("Canonical task ref (e.g. 'ABC-7'; the work's record address, it does NOT select the tree); copy it VERBATIM from the ref slot of the turn message. In a prefixed project a bare number is rejected (task.ref.bare.number).")] string task_ref,
        [Description("Phase number (the work's record address; the cone is resolved from the phase's app/scope)")] int phase_number,
        CancellationToken cancellationToken = default)
    {
        var route = ConductorMcpRoutes.LaneRouteOf(_http.HttpContext);
        var address = await TaskRefInput.ResolveTaskRefAsync(_taskServer, task_ref, phase_number, cancellationToken);
        return await _requests.SyncConeAsync(route, address.TaskNumber, phase_number, cancellationToken);
    }
}
