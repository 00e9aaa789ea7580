/*
 * Exposes three MCP tools: request_build, request_measurement and read_build_result. Both request
 * tools read the lane route from the current HTTP request and resolve task_ref and phase_number
 * into a task number through the task server. They then hand the route, task number and their own
 * arguments to LaneBuildRequests, and shape the returned job record with
 * TurnMcpResponses.RequestBuild. The read tool branches on the route: a coordinator route reads by
 * job id alone, and any other route reads through its lane route. The record is then turned into a
 * BuildResultView at the depth the caller asked for.
 */
using System.ComponentModel;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using ModelContextProtocol.Server;

namespace PriroTec.Conductor.Mcp;

/// <summary>Build lane: the build-request and build-result tools.</summary>
[McpServerToolType]
public class LaneBuildTools
{
    /// <summary>
    /// The job store behind all three tools; requests and reads go through it.
    /// </summary>
    private readonly LaneBuildRequests _requests;
    /// <summary>
    /// Supplies the HttpContext of the call in progress, from which each tool takes its route.
    /// </summary>
    private readonly IHttpContextAccessor _http;
    /// <summary>
    /// Used only to resolve task refs into addresses.
    /// </summary>
    private readonly ITaskServerClient _taskServer;

    /// <summary>
    /// These constants are the McpServerTool names. ConductorMcpTools keys its method map by them,
    /// so renaming one changes which method its schema is rebuilt from.
    /// </summary>
    public const string RequestBuildName = "request_build";
    public const string ReadBuildResultName = "read_build_result";
    public const string RequestMeasurementName = "request_measurement";
    /// <summary>
    /// The task_ref parameters below carry this same wording as their own literals.
    /// </summary>
    internal const string TaskRefDescription = "Canonical task ref (e.g. 'ABC-7'; the work's record address, it does NOT select the tree); copy it VERBATIM from the ref slot of the turn message. In a prefixed project a bare number is rejected (task.ref.bare.number).";

    /// <summary>
    /// The instance is built with its services injected. The schema pass in ConductorMcpTools never
    /// calls this constructor.
    /// </summary>
    public LaneBuildTools(LaneBuildRequests requests, IHttpContextAccessor http, ITaskServerClient taskServer)
    {
        _requests = requests;
        _http = http;
        _taskServer = taskServer;
    }

    /// <summary>
    /// Clients receive this text as the tool description, after ConductorMcpTools expands its place
    /// tokens.
    /// </summary>
    [Description(
        """
        Requests a solution-level build + unfiltered suite measurement of the lane's COMMITTED CLEAN state and does NOT
        wait: the response returns the job id + state (queued + position | running | done). Read the result with
        read_build_result; on red the errors and failing tests come structured.
        FLOW: commit -> request_build -> start wait_command in the background and end your turn -> you wake up when
        the job ends -> read_build_result -> return. On red fix it, make a NEW commit, request again. Do NOT send the
        return before reading the result.
        YOU DO NOT CHOOSE WHAT RUNS: the tree comes from this endpoint's ROUTE, the plan from the changed paths, the
        command from conductor; there is NO path, project or command parameter. One measurement identity (tree + plan
        + platform) is measured once and shared; the job id in your build-evidence note is enough evidence.
        A dirty or uncommitted tree produces NO job (build.lane.dirty), nor does an address that is not an open turn
        on this seat (build.lane.address.mismatch).
        Examples: task_ref='ABC-7', phase_number=6; task_ref='ABC-7', phase_number=6, rerun=true.
        Usage detail: KB domain doc projects/prirotec/conductor/turn-error-codes.md, section build-lane (identity
        sharing, superseded jobs, rerun).
        Do NOT use it as the inner loop before committing: a single-project build or a filtered test is yours to run.
        Do NOT derive the result from stdout: counts come from the reporter (trx / vitest json), otherwise null + Error.
        Do NOT call it again to check a job's state: that is read_build_result.
        """)]
    [McpServerTool(Name = RequestBuildName, UseStructuredContent = true)]
    public async Task<BuildJobRecord> RequestBuildAsync(
        [Description("Canonical task ref (e.g. 'ABC-7'; the work's record address, it does NOT select the tree); copy it VERBATIM from the ref slot of the turn message. In a prefixed project a bare number is rejected (task.ref.bare.number).")] string task_ref,
        [Description("Phase number (the work's record address; resolved from the target phase's app/scope)")] int phase_number,
        [Description("Re-measure a finished RED result with the same measurement identity; default false (green is not re-run)")] bool rerun = false,
        CancellationToken cancellationToken = default)
    {
        // The tree is fixed by the endpoint route of the current request, which is why the tool
        // takes no path or project argument.
        var route = ConductorMcpRoutes.LaneRouteOf(_http.HttpContext);
        // Turns the text ref into an address. For example, task_ref='ABC-7' with phase_number=6
        // yields an address whose TaskNumber is used from here on, alongside the same phase
        // number.
        var address = await TaskRefInput.ResolveTaskRefAsync(_taskServer, task_ref, phase_number, cancellationToken);
        // rerun is passed through unchanged. The call returns a job record rather than waiting for
        // the build to finish.
        var record = await _requests.RequestAsync(route, address.TaskNumber, phase_number, rerun, cancellationToken);
        // The same response shaping as request_measurement, so both results are read with
        // read_build_result.
        return TurnMcpResponses.RequestBuild(record);
    }

    /// <summary>
    /// The closed set of kinds named here is not checked in this method; kind goes to
    /// LaneBuildRequests as given.
    /// </summary>
    [Description(
        """
        Requests a MEASUREMENT job that is NOT the phase's build evidence; does NOT wait. The response is request_build's
        (job id + state + wait_command); read the result with read_build_result. kind:
        prob = mutation probe: your lane's UNCOMMITTED change (tracked files) is applied on the lane's HEAD in a
        temporary tree and the UNFILTERED suite runs; failed_tests names the tests that caught it. With probe_job_id the
        probe recorded in that job runs again under YOUR identity (a verifier's own evidence for the producer's probe).
        eski-kod = the phase's new and changed tests run on the code before the phase change (from the phase's
        git_commit); oldCode gives each test's result there, a test that does not compile there is listed apart.
        THE RESULT DOES NOT REPLACE THE NORMAL BUILD: its kind field reads prob or eski-kod; a red probe does not make
        the phase red, a green one does not make it green. NOTHING ENTERS YOUR BRANCH: the temporary tree is removed,
        your lane tree is not written, every request is a new job. A verify turn may call it.
        The tree comes from this endpoint's ROUTE; there is NO path, project or command parameter.
        No job: build.measurement.kind.invalid, build.probe.empty | build.probe.untracked (empty or untracked-file
        change), build.oldcode.no.commit, build.measurement.probe.job.kind (probe_job_id with eski-kod).
        Examples: task_ref='ABC-7', phase_number=6, kind='prob'; task_ref='ABC-7', phase_number=6, kind='prob',
        probe_job_id='3f1c...'; task_ref='ABC-7', phase_number=6, kind='eski-kod'.
        Do NOT commit the probe change: the job keeps its own copy; revert it in your tree after the request.
        Do NOT cite a measurement job as the phase's build evidence: that is request_build.
        """)]
    [McpServerTool(Name = RequestMeasurementName, UseStructuredContent = true)]
    public async Task<BuildJobRecord> RequestMeasurementAsync(
        [Description("Canonical task ref (e.g. 'ABC-7'; the work's record address, it does NOT select the tree); copy it VERBATIM from the ref slot of the turn message. In a prefixed project a bare number is rejected (task.ref.bare.number).")] string task_ref,
        [Description("Phase number (the work's record address; resolved from the target phase's app/scope)")] int phase_number,
        [Description("Measurement kind, closed set: prob (mutation probe) | eski-kod (the phase's new tests on the code before the phase change). The normal build is request_build.")] string kind,
        [Description("Job id of a recorded probe to run again under your identity; only with kind=prob. Omitted = the probe is your lane's uncommitted change.")] string? probe_job_id = null,
        CancellationToken cancellationToken = default)
    {
        // The route and ref steps match RequestBuildAsync, so the same tree and address rules
        // apply.
        var route = ConductorMcpRoutes.LaneRouteOf(_http.HttpContext);
        var address = await TaskRefInput.ResolveTaskRefAsync(_taskServer, task_ref, phase_number, cancellationToken);
        // kind and probe_job_id are passed as received. A null probe_job_id means no recorded
        // probe was named.
        var record = await _requests.RequestMeasurementAsync(route, address.TaskNumber, phase_number, kind, probe_job_id, cancellationToken);
        // Shaped exactly like a request_build response.
        return TurnMcpResponses.RequestBuild(record);
    }

    /// <summary>
    /// Unlike the request tools, this one has no task_ref and no phase, and it runs synchronously.
    /// Only the job id and the route decide what is read.
    /// </summary>
    [Description(
        """
        Reads the STRUCTURED result of a build job: state (queued + position | running | done), outcome (Passed |
        Failed | Error | Skipped) + class, steps, test counts, measured commit, evidence and the measurement identity.
        ON RED, WHAT IS NEEDED TO FIX COMES STRUCTURED: errors (code, message, file, line, project) and failed_tests
        (name, message, location file:line); the default read returns at most 20 of them, the rest is counted in
        omitted. Null counts mean the reporter produced no output; they are NOT 0.
        Observation reports outside the verdict: size_report (changed .cs files over the size threshold),
        skipped_tests / uncovered_tests, test_power_report (test strength findings from the diff) and
        sequence_report (a sequence number such as a conductor schema version that this work added and that main or
        an accepted-unmerged work already uses: number, both names, carrier); a null list gives its reason in absence.
        On a lane route only jobs of the route's project are read; on the coordinator route the job id is enough.
        Examples: job_id='3f1c...'; job_id='3f1c...', detail='warnings'.
        Usage detail: KB domain doc projects/prirotec/conductor/turn-error-codes.md, section build-lane (result
        fields, repeat block, report codes).
        Do NOT read Error as Failed: Error means unmeasured, not red; the reason is in the note and class fields.
        Do NOT use it to start a build: that is request_build. accept_turn's gate verdict is read with read_accept_gate,
        a sandbox job with read_sandbox_result.
        Do NOT ask for detail=all on the first read: the default is enough to fix; open it if omitted > 0 or the output
        tail is needed.
        """)]
    [McpServerTool(Name = ReadBuildResultName, UseStructuredContent = true)]
    public BuildResultView ReadBuildResult(
        [Description("Job id (request_build or request_measurement response, the build.job slot of a verify turn message, dispatch_turn verify_build.job_id or the build_gate job ids)")] string job_id,
        [Description("Read depth: summary (default) | warnings (adds the warning list) | all (no cap: each step's command and output tail, lock hashes, the plan, test timings)")] string? detail = null)
    {
        // A coordinator route reads by job id alone. Any other route passes its lane route, so the
        // read is limited to that route.
        var record = ConductorMcpRoutes.IsCoordinatorRoute(_http.HttpContext)
            ? _requests.ReadAsCoordinator(job_id)
            : _requests.Read(ConductorMcpRoutes.LaneRouteOf(_http.HttpContext), job_id);
        // ParseDetail maps the detail text to a read depth; a null detail gives the default
        // summary depth.
        return TurnMcpResponses.BuildResult(BuildResultView.From(record, BuildResultView.ParseDetail(detail)));
    }
}
