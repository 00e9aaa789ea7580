using System.ComponentModel;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.LaneLocks;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Server;

namespace PriroTec.Conductor.Mcp;

/// <summary>Lane lock refresh requests. Tree from the route (<c>/mcp/lane/{project}&#47;{role}</c>, coordinator carries the role).</summary>
[McpServerToolType]
public class LaneLockTools(LaneLockRequests requests, IHttpContextAccessor http, ITaskServerClient taskServer)
{
    /// <summary>Request tool name.</summary>
    public const string RequestLockRefreshName = "request_lock_refresh";

    /// <summary>Result read tool name.</summary>
    public const string ReadLockRefreshResultName = "read_lock_refresh_result";

    /// <summary>Asks for a lock regeneration; returns the job with its wait command in its own message.</summary>
    /// <param name="task_ref">Canonical task ref (e.g. 'ABC-7'; the work's record address, it does NOT select the tree); copy it VERBATIM from the ref slot of the turn message. In a prefixed project a bare number is rejected (task.ref.bare.number).</param>
    /// <param name="phase_number">Phase number (the work's record address; the packages come from the phase's build plan)</param>
    [McpServerTool(Name = RequestLockRefreshName, UseStructuredContent = true)]
    [Description("Asks conductor to regenerate package-lock.json in the lane's tree and does NOT wait: the response returns the\njob id + state (running | done) + wait_command. Use it after you change package.json (add, remove or bump a\ndependency) and when a package has package.json but no lock yet: the same call writes the first lock.\nWHAT RUNS: for every npm package in the phase's build plan, npm install --package-lock-only --ignore-scripts\n(no install scripts, no node_modules write), then the lane's install is refreshed to the new lock with the same\ncode as lane preparation. Uncommitted package.json changes are read: commit is NOT needed before the call.\nFLOW: edit package.json -> request_lock_refresh -> start wait_command in the background and end your turn ->\nyou wake up when the job ends -> read_lock_refresh_result -> commit the changed lock files it names.\nYOU DO NOT CHOOSE WHAT RUNS: the tree comes from this endpoint's ROUTE, the packages from the phase's build\nplan; there is NO path, package or command parameter. While a job runs on the tree, a new call returns it.\nExample: task_ref='ABC-7', phase_number=6.\nDo NOT run npm install yourself to produce a lock: the lane's permissions do not carry package installs or\nnetwork calls. Do NOT call it again to check a job's state: that is read_lock_refresh_result.")]
    public async Task<LaneLockJob> RequestLockRefreshAsync(
        [Description("Canonical task ref (e.g. 'ABC-7'; the work's record address, it does NOT select the tree); copy it VERBATIM from the ref slot of the turn message. In a prefixed project a bare number is rejected (task.ref.bare.number).")] string task_ref,
        [Description("Phase number (the work's record address; the packages come from the phase's build plan)")] int phase_number,
        CancellationToken cancellationToken = default)
    {
        LaneRoute route = ConductorMcpRoutes.LaneRouteOf(http.HttpContext);
        ResolvedTaskAddress address = await TaskRefInput.ResolveTaskRefAsync(taskServer, task_ref, phase_number, cancellationToken);
        return await requests.RequestAsync(route, address.TaskNumber, phase_number, cancellationToken);
    }

    /// <summary>Reads the job's state, outcome, measured packages and the lane install it caused.</summary>
    /// <param name="job_id">Job id (request_lock_refresh response)</param>
    [McpServerTool(Name = ReadLockRefreshResultName, UseStructuredContent = true)]
    [Description("Reads the result of a lock refresh job: state (running | done), outcome (Passed | Failed | Skipped), class and\nnote, and per package: lock_path, hash_before / hash_after, created (first lock), changed, generate_ms and the\nlane install (action, ran, green, marker_hash = the lock the lane's node_modules was installed with).\nON FAILURE the class names the side to fix: network (npm could not reach or was refused by the registry;\nnpm_code names it), npm (npm ran and failed: version not resolvable, broken package.json), timeout,\nunmeasured (npm did not start or the job was interrupted), install (the lock was written but the lane install\nfailed). failure carries npm's last output line.\nSkipped: no npm package in the phase's build plan, or the package has no package.json; note says which.\nCommit every lock_path whose changed is true; an unchanged lock needs no commit.\nOnly jobs of this route's project are read. The record lives in conductor's process: after a conductor\nrestart a job is not found (lane.lock.not.found) and you request again.\nExample: job_id='3f1c...'.\nDo NOT use it to start a job: that is request_lock_refresh. A build job is read with read_build_result.")]
    public LaneLockJob ReadLockRefreshResult(
        [Description("Job id (request_lock_refresh response)")] string job_id)
        => requests.Read(ConductorMcpRoutes.LaneRouteOf(http.HttpContext), job_id);
}
