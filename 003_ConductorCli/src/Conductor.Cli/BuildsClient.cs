using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace PriroTec.Conductor.Cli;

/// <summary>Serit ucundan tek bir isi okur: <c>GET {serit}/builds/{id}</c> ya da <c>GET {serit}/locks/{id}</c>.</summary>
internal sealed class BuildsClient(HttpClient http, ConductorEndpoint endpoint, LaneJobKind kind) : IBuildSource
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<BuildObservation> ReadAsync(string jobId, CancellationToken ct)
    {
        var what = $"GET /{kind.Segment}/{jobId}";
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(endpoint.BaseAddress, kind.Segment + "/" + Uri.EscapeDataString(jobId)));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", endpoint.Token);
        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new InstrumentException(CliExitCodes.Unreachable, $"conductor'a ulasilamadi ({endpoint.BaseAddress}): {ex.Message}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new InstrumentException(CliExitCodes.Unreachable,
                $"conductor istegi zaman asimina ugradi ({endpoint.BaseAddress}, {http.Timeout.TotalSeconds:0} sn)");
        }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                // Yalniz hizmetin kendi "is yok" kodlu 404'u 4'tur; digeri ret.
                var (code, detail) = ProblemDetailsBody.Of(body);
                throw new InstrumentException(
                    response.StatusCode == HttpStatusCode.NotFound && code == kind.NotFoundCode
                        ? CliExitCodes.NothingToWatch
                        : ProblemDetailsBody.ExitCodeOf(response.StatusCode, code),
                    $"{what} {(int)response.StatusCode}{ProblemDetailsBody.Suffix(code, detail)}");
            }

            try
            {
                var job = JsonSerializer.Deserialize<BuildObservation>(body, Json);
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
}
