/*
 * Exposes one MCP tool, read_ci_ancestry, which checks whether given commits are ancestors of a
 * configured CI tag. It first resolves task_ref into an address through the task server. It then
 * asks LaneBuildRequests for the lane tree using the endpoint route, the task number and the
 * phase. Finally it hands that tree, the commits and the leg to LaneCiAncestry, which does the
 * fetch and the checks. The steps must run in this order, because the tree lookup needs the
 * resolved task number.
 */
using System.ComponentModel;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Clients;
using ModelContextProtocol.Server;

namespace PriroTec.Conductor.Mcp;

/// <summary>CI lane: the CI-ancestry tool on the hidden lane MCP flows; the lane has no git-fetch or
/// git-merge-base permission, Conductor runs both in the lane's resolved tree.</summary>
[McpServerToolType]
public class LaneCiTools
{
    /// <summary>
    /// Used here only to resolve the lane tree, through the same route and address gate as the
    /// build tools.
    /// </summary>
    private readonly LaneBuildRequests _requests;
    /// <summary>
    /// Performs the tag fetch and the per-commit ancestry checks in a given tree.
    /// </summary>
    private readonly LaneCiAncestry _ancestry;
    /// <summary>
    /// Supplies the current request, whose route picks the lane.
    /// </summary>
    private readonly IHttpContextAccessor _http;
    /// <summary>
    /// Used only to resolve task refs.
    /// </summary>
    private readonly ITaskServerClient _taskServer;

    /// <summary>
    /// The tool's registered name; ConductorMcpTools keys its method map by it.
    /// </summary>
    public const string ReadCiAncestryName = "read_ci_ancestry";

    /// <summary>
    /// The instance is built with its services injected. The schema pass in ConductorMcpTools never
    /// calls this constructor.
    /// </summary>
    public LaneCiTools(LaneBuildRequests requests, LaneCiAncestry ancestry, IHttpContextAccessor http,
        ITaskServerClient taskServer)
    {
        _requests = requests;
        _ancestry = ancestry;
        _http = http;
        _taskServer = taskServer;
    }

    /// <summary>
    /// The leg values, commit-format limits and error codes described here are not checked in this
    /// class; commits and leg reach LaneCiAncestry as received.
    /// </summary>
    [Description(
        """
        Refreshes a CI tag from origin and checks, for each given commit, whether it is an ancestor of the tag. Conductor
        runs the fetch and the check in the lane's tree; the lane needs no git fetch or git merge-base permission.
        leg selects the tag: drift (default; the main verification tag, setting Conductor:Turns:CiVerifiedTag) | publish
        (the catalog publish tag, setting Conductor:Turns:CiPublishedTag). Omitting leg is the drift check; any other
        value is rejected (lane.ci.leg.invalid).
        Response: leg (the measured leg), tag (that leg's tag name), tag_commit (the tag after the fetch; null = the tag
        is not in the repository, e.g. no publish has run yet, and every commit is unmeasured), previous_tag_commit (the
        local copy before the fetch), fetch {status: fetched | failed | timeout, detail}, commits [{commit, verdict,
        exit_code, detail}].
        verdict: ancestor (exit 0: the CI run that moved the tag covered the commit) | not-ancestor (exit 1) | unmeasured
        (exit above 1, e.g. the commit is not in the repository, or the tag is missing; this is NOT "not an ancestor").
        If fetch.status is not fetched the check ran against the local copy: ancestor is still evidence because the tag
        never moves back; not-ancestor cannot tell a pending CI run from a stale copy -- name the fetch failure in your
        record.
        YOU DO NOT CHOOSE THE TREE OR THE TAG NAME: the tree is resolved from this MCP endpoint's ROUTE with the same gate
        as request_build (build.lane.address.mismatch); each leg's tag name is conductor configuration, read it from the
        response's tag field. commits are hex
        ids, 7-40 characters, at most 50; any other form is rejected (lane.ci.commit.invalid), an empty list is
        lane.ci.commits.required.
        Example: task_ref='ABC-7', phase_number=12, commits=['5893f3a1e','8236283ad'], leg='publish'.
        Do NOT run git fetch or git merge-base in the lane for this check: both are outside the lane permission set.
        """)]
    [McpServerTool(Name = ReadCiAncestryName, UseStructuredContent = true)]
    public async Task<CiAncestryResult> ReadCiAncestryAsync(
        [Description("Canonical task ref (e.g. 'ABC-7'; the work's record address, it does NOT select the tree); copy it VERBATIM from the ref slot of the turn message. In a prefixed project a bare number is rejected (task.ref.bare.number).")] string task_ref,
        [Description("Phase number of the turn (the work's record address; it does not select the commits)")] int phase_number,
        [Description("Commit ids to check against the tag (hex, 7-40 characters, at most 50). An array; a single string is accepted.")] string[] commits,
        [Description("Which tag to check: drift (default, the main verification tag) | publish (the catalog publish tag). Omit for drift. Tag names are conductor configuration; the response's tag field names the measured one.")] string? leg = null,
        CancellationToken cancellationToken = default)
    {
        // Resolves the ref first, since the tree lookup below needs the task number.
        var address = await TaskRefInput.ResolveTaskRefAsync(_taskServer, task_ref, phase_number, cancellationToken);
        // The tree comes from the endpoint route and the resolved address, never from an argument.
        // A route or address that fails the lane gate stops the call before any git work.
        var tree = await _requests.ResolveLaneTreeAsync(ConductorMcpRoutes.LaneRouteOf(_http.HttpContext),
            address.TaskNumber, phase_number, cancellationToken);
        // A null leg is passed on as is and left for MeasureAsync to handle.
        var result = await _ancestry.MeasureAsync(tree, commits, leg, cancellationToken);
        // The measurement result is shaped for the MCP response here.
        return TurnMcpResponses.CiAncestry(result);
    }
}
