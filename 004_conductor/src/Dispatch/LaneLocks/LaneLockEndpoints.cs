using PriroTec.Conductor.Auth;
using PriroTec.Conductor.Dispatch.Local;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace PriroTec.Conductor.Dispatch.LaneLocks;

/// <summary>
/// Lane-scoped lock refresh. The status route is authenticated through the same lane
/// gate as Probe — an identity that cannot drive the lane cannot refresh a job owned
/// by it. The path carries project, lane and lock id so the lane is the authenticated
/// lane, not a query parameter the caller could change.
/// </summary>
public static class LaneLockEndpoints
{
    public const string StatusPattern = "/mcp/lane/{project}/{slot}/locks/{id}";

    public static IResult GetStatus(
        string project, string slot, string id,
        HttpContext context,
        [FromServices] LaneKeyGate gate)
    {
        var lane = new LaneRoute(project, slot);
        var identity = CallerAuth.IdentityOf(context);
        if (gate.Find(identity, lane, out var error) is null)
            return Results.Problem(
                error?.Message, statusCode: CallerAuth.StatusOf(error?.Code),
                title: error?.Code);

        var status = context.RequestServices.GetRequiredService<LaneLockRequests>().Status(lane, id);
        return Results.Ok(status);
    }
}
