using PriroTec.Conductor.Auth;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace PriroTec.Conductor.Mcp;

/// <summary>
/// Request identity and tool permissions through the request's route surface. One instance serves a request (scoped), its lane token is read once.
/// </summary>
public sealed class McpToolAccess(
    IHttpContextAccessor http,
    LaneKeyGate lanes,
    IOptions<ConductorOptions> options)
{
    (bool Resolved, LaneTree? Lane, ConductorError? Error) lane;

    /// <summary>The request's identity (a coordinator key, otherwise anonymous).</summary>
    public CallerIdentity Identity => http.HttpContext is { } context ? CallerAuth.IdentityOf(context) : CallerIdentity.Anonymous;

    /// <summary>The denial of the permission the tool's surface declares for it, or null when the request is allowed.</summary>
    public ConductorError? DenialOf(McpToolSurface surface, string tool)
    {
        CallerIdentity identity = Identity;


        return surface.RequirementOf(tool) switch
        {
            null or McpToolRequirement.Open => null,
            McpToolRequirement.Coordinate => identity.CanCoordinate || !options.Value.Auth.Enforce ? null : Forbidden(identity, tool, "coordinate"),
            McpToolRequirement.Sandbox => identity.CanSandbox ? null : Forbidden(identity, tool, "sandbox"),
            McpToolRequirement.LaneKey => LaneTree().Error,
            _ => ConductorError.Rejected("auth.scope.forbidden", ConductorMessages.Text("mcp.tool.requirement.undefined", ("tool", tool)))
        };
    }

    /// <summary>The row of a lane endpoint's bearer token, or the typed failure (cached once per request).</summary>
    public (LaneTree? Lane, ConductorError? Error) LaneTree()
    {
        if (!lane.Resolved)
        {
            lane = (true, lanes.Find(Identity, ConductorMcpRoutes.LaneRouteOf(http.HttpContext), out ConductorError? error), error);
        }


        return (lane.Lane, lane.Error);
    }

    static ConductorError Forbidden(CallerIdentity identity, string tool, string action)
    {
        // The carrier names its own cause (a revoked key, an api key on a coordination endpoint); a headless request without one is the key's absence.
        string problem = identity.Failure ?? (identity.Kind == CallerKind.Anonymous ? "auth.credential.missing" : "auth.scope.forbidden");


        return ConductorError.Rejected(problem, ConductorMessages.Text("mcp.tool.forbidden", ("tool", tool), ("action", action), ("detail", CallerAuth.Problem(problem).Detail)));
    }

    /// <summary>
    /// The surface enforcement gate: a tool the request's endpoint declares is never invoked without its identity, a denial is the same rejection problem that REST actions return.
    /// </summary>
    public static McpRequestFilter<CallToolRequestParams, CallToolResult> CreateFilter()
        => next => async (context, cancellationToken) =>
        {
            // The surface is the endpoint's registered tool set; a tool it does not declare is not checked here.
            if (context.Params?.Name is { } tool)
            {
                IServiceProvider services = context.Services ?? throw new InvalidOperationException(
                    ConductorMessages.Text("mcp.tool.gate.scope.missing", ("tool", tool)));
                McpToolAccess access = services.GetRequiredService<McpToolAccess>();

                if (ConductorMcpRoutes.SurfaceOf(services.GetService<IHttpContextAccessor>()?.HttpContext) is not { } surface)
                {
                    throw ConductorException.Rejected("auth.scope.forbidden", ConductorMessages.Text("mcp.tool.gate.endpoint.missing", ("tool", tool)));
                }

                if (surface.Tools.Contains(tool) && access.DenialOf(surface, tool) is { } denial)
                {
                    throw denial.ToException();
                }
            }

            return await next(context, cancellationToken);
        };
}
