using PriroTec.Conductor.Auth;
using PriroTec.Conductor.Dispatch.Builds;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace PriroTec.Conductor.Dispatch;

/// <summary>The build-status verification surface — the lane's request can poll its own request
/// state at <c>GET /mcp/lane/{project}/{slot}/builds/{id}</c>.</summary>
public static class LaneBuildEndpoints
{
    /// <summary>Route template of the build-status endpoint: the lane route followed by <c>/builds/{id}</c>.</summary>
    public const string StatusPattern = "/mcp/lane/{project}/{slot}/builds/{id}";

    /// <summary>Build status: the caller's identity is checked against the <see cref="LaneRoute"/>
    /// by the <see cref="LaneKeyGate"/>; a refused caller gets a problem response with the failure code as
    /// title and its mapped status. Otherwise the build request's status view is returned.</summary>
    public static IResult GetStatus(string project, string slot, string id, HttpContext context, [FromServices] LaneKeyGate gate)
    {
        var route = new LaneRoute(project, slot);
        var admitted = gate.Find(CallerAuth.IdentityOf(context), route, out var failure);

        if (admitted is null)
        {
            var wire = failure!.Code;
            var http = CallerAuth.StatusOf(failure.Code);
            return Results.Problem(failure.Message, statusCode: http, title: wire);
        }

        var requests = context.RequestServices.GetRequiredService<LaneBuildRequests>();
        var view = requests.Status(route, id);

        return Results.Ok(view);
    }
}
