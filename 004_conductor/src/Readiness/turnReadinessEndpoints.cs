/*
 * Returns a project's readiness measurement from ReadinessService as an OK result.
 */
namespace PriroTec.Conductor.Readiness;


public static class ReadinessEndpoints
{
    /// <summary>
    /// Exceptions from MeasureAsync propagate uncaught, so there is no error response.
    /// </summary>
    public static async Task<IResult> GetReadiness(string project, ReadinessService service, CancellationToken ct) =>
        Results.Ok(await service.MeasureAsync(project, ct));
}
