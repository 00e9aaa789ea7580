/*
 * Reads one lane job by id for the wait loop. It reuses the turns client to send the request and
 * build rejections, and maps each failure to a CLI exit code.
 */
using System.Net;
using System.Text.Json;

namespace PriroTec.Conductor.Cli;

/// <summary>Serit ucundan tek bir isi okur: <c>GET {serit}/builds/{id}</c> ya da <c>GET {serit}/locks/{id}</c>.</summary>
internal sealed class BuildsClient(HttpClient http, ConductorEndpoint endpoint, LaneJobKind kind) : IBuildSource
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<BuildObservation> ReadAsync(string jobId, CancellationToken ct)
    {
        // Example: kind Build with id 42 gives the label "GET /builds/42". The label leaves the id
        // unescaped; the URL escapes it.
        var what = $"GET /{kind.Segment}/{jobId}";
        // Gonderim ve ret kodlari turns istemcisininkiyle ayni.
        using var response = await new TurnsClient(http, endpoint).SendAsync(
            new Uri(endpoint.BaseAddress, kind.Segment + "/" + Uri.EscapeDataString(jobId)), ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // Yalniz hizmetin kendi "is yok" kodlu 404'u 4'tur; digeri ret.
            var rejection = TurnsClient.Rejection(what, response.StatusCode, body);
            // Only a 404 whose problem title equals this kind's not-found code becomes
            // NothingToWatch. Any other 404 stays a plain rejection.
            throw response.StatusCode == HttpStatusCode.NotFound && ProblemDetailsBody.Of(body).Title == kind.NotFoundCode
                ? new InstrumentException(CliExitCodes.NothingToWatch, rejection.Message)
                : rejection;
        }

        try
        {
            var job = JsonSerializer.Deserialize<BuildObservation>(body, Json);
            // A null result or a blank status ends in UnexpectedResponse, the same as invalid
            // JSON.
            if (!string.IsNullOrWhiteSpace(job?.Status))
            {
                return job;
            }
        }
        catch (JsonException)
        {
        }

        throw new InstrumentException(CliExitCodes.UnexpectedResponse, $"{what} yaniti 'status' tasimiyor ya da cozulemedi");
    }
}
