/*
 * Fetches a project's pending queue snapshot over HTTP, one GET per call, deserialized by a shared
 * envelope helper.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PriroTec.Conductor.Dispatch.Clients;

namespace PriroTec.Conductor.Pending;

/// <summary>
/// One HTTP-backed round-trip to the pending endpoint.
/// </summary>
public sealed class PendingSourceClient : IPendingSourceClient
{
    private readonly HttpClient _http;

    public PendingSourceClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// The project name is URI-escaped so characters such as spaces or ampersands cannot split the
    /// query string; the fourth argument is a request description handed to the helper.
    /// </summary>
    public Task<PendingQueueSource> ReadAsync(string project, int limit, CancellationToken cancellationToken = default) =>
        _http.GetEnvelopeAsync<PendingQueueSource>(
            $"agent-ops/pending?project={Uri.EscapeDataString(project)}&limit={limit}",
            Json,
            $"GET pending {project}",
            cancellationToken);

    /// <summary>
    /// Web defaults: camelCase property names and case-insensitive matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
