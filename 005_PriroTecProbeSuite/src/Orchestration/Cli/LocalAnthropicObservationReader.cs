/*
 * Pulls request observations and upstream failures recorded since a start time from a local HTTP
 * endpoint, and returns null when the endpoint is unreachable, answers with an error status or
 * sends a body without an observations array. After an error status or a caught exception, a
 * process-wide flag makes every later call return null without trying again. A body that merely
 * lacks the array does not set the flag.
 */
using System.Net.Http;
using System.Text.Json;

namespace PriroTec.ProbeSuite.Orchestration.Cli;

public static class LocalAnthropicObservationReader
{
    /// <summary>
    /// Set on the first failed fetch and never cleared afterwards.
    /// </summary>
    private static bool unavailable;

    public static async Task<ObservationPull?> FetchAsync(string baseUrl, DateTime startedUtc)
    {
        if (unavailable || string.IsNullOrWhiteSpace(baseUrl))
            return null;
        try
        {
            // The start time is written as an ISO 8601 round-trip string with zero offset, then
            // escaped for use in the query string.
            var since = new DateTimeOffset(startedUtc, TimeSpan.Zero).ToString("O");
            var url = baseUrl.TrimEnd('/') + "/observations?since=" + Uri.EscapeDataString(since);
            // The two-second timeout keeps a missing local endpoint from stalling the run, and an
            // expired timeout surfaces as TaskCanceledException, which is caught below.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using var response = await client.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                unavailable = true;
                return null;
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (!doc.RootElement.TryGetProperty("observations", out var observations) ||
                observations.ValueKind != JsonValueKind.Array)
                return null;
            // A missing or non-array upstreamFailures property yields an empty list instead of
            // failing the pull.
            var failures = doc.RootElement.TryGetProperty("upstreamFailures", out var failuresElement) &&
                           failuresElement.ValueKind == JsonValueKind.Array
                ? failuresElement.EnumerateArray().Select(CliUpstreamFailure.From).ToList()
                : [];
            return new ObservationPull(
                observations.EnumerateArray().Select(CliRequestObservation.From).ToList(),
                failures);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                       or InvalidOperationException or UriFormatException)
        {
            unavailable = true;
            return null;
        }
    }

    public sealed record ObservationPull(
        IReadOnlyList<CliRequestObservation> Requests,
        IReadOnlyList<CliUpstreamFailure> Failures);
}
