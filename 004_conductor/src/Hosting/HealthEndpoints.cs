/*
 * Serves the health check, returning the setup's health view as 200 OK.
 */
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Hosting;

public static class HealthEndpoints
{
    public static IResult GetHealth(ConductorSetup setup)
    {
        return Results.Ok(setup.HealthView());
    }
}
