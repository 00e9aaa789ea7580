/*
 * Builds the controller's responses: coded errors become a JSON object with code, message and
 * details, and acceptance becomes a 202 with a Location header.
 */
using Microsoft.AspNetCore.Mvc;
using PriroTec.Conductor.Probes;
using PriroTec.ProbeSuite.Suite;
using Status = PriroTec.Conductor.Probes.CampaignsController.StatusCode;

namespace PriroTec.ProbeSuite.Verdicts;

/// <summary>Kontrolor yanitlarinin JSON bicimi: kodlu hata govdesi ve 202 kabul.</summary>
public static class ApiJson
{
    /// <summary>
    /// The message is the bare enum name, such as RunNotFound, while code is its dotted form.
    /// </summary>
    public static IActionResult Error(Status code, Dictionary<string, object?>? details = null) =>
        Body(HttpStatus(code), Code(code), code.ToString(), details);

    /// <summary>
    /// Suite rejections always answer 400 and keep the exception's own code.
    /// </summary>
    public static IActionResult FromSuiteException(SuiteException ex) => Body(400, ex.Code, ex.Message, null);

    public static IActionResult Accepted(string location, string id, string kind) =>
        new AcceptedResult(location, new { id, kind, location });

    private static IActionResult Body(int status, string code, string message, Dictionary<string, object?>? details) =>
        new ObjectResult(new { code, message, details }) { StatusCode = status };

    /// <summary>
    /// RunExists and DecisionStale map to 409, RunNotFound maps to 404, and every other code maps
    /// to 400.
    /// </summary>
    private static int HttpStatus(Status code) => code switch
    {
        Status.RunExists or Status.DecisionStale => 409,
        Status.RunNotFound => 404,
        _ => 400,
    };

    /// <summary>RepoRootMissing → probe.campaign.repo.root.missing</summary>
    private static string Code(Status code) => "probe.campaign." + string.Concat(code.ToString()
        .Select((c, i) => char.IsUpper(c) && i > 0 ? "." + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString()));
}
