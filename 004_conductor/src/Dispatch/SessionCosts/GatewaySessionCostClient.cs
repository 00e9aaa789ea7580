/*
 * Sends session cost records for a project to a gateway over HTTP, either posting a single-session
 * upsert or deleting one session by id. Both calls go through GatewaySummaryPost.SendAsync, which
 * receives the request, a label and a function that reads a status string from the parsed response
 * body.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Turns;

namespace PriroTec.Conductor.Dispatch.SessionCosts;

public sealed class GatewaySessionCostClient : ISessionCostClient {
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IHttpClientFactory _factory;

    public GatewaySessionCostClient(IHttpClientFactory factory) => _factory = factory;

    /// <summary>
    /// Status is taken from the response entry whose SessionId matches the one sent, so a missing
    /// or unmatched entry yields null.
    /// </summary>
    public Task<TurnSummarySendResult> UpsertAsync(string project, SessionCostSessionPayload session, CancellationToken ct) =>
        GatewaySummaryPost.SendAsync<UpsertResult>(_factory,
            (http, token) => http.PostAsJsonAsync(Url(project), new SessionCostUpsertPayload([session]), Json, token),
            "session-costs",
            result => result?.Sessions?.FirstOrDefault(s => s.SessionId == session.SessionId)?.Status,
            ct);

    /// <summary>
    /// Any non-null parsed response maps to "withdrawn", whatever its fields contain.
    /// </summary>
    public Task<TurnSummarySendResult> WithdrawAsync(string project, string sessionId, CancellationToken ct) =>
        GatewaySummaryPost.SendAsync<WithdrawResult>(_factory,
            (http, token) => http.DeleteAsync(Url(project) + "/sessions/" + Uri.EscapeDataString(sessionId), token),
            "session-costs (withdraw)",
            result => result is null ? null : "withdrawn",
            ct);

    /// <summary>
    /// The project name is escaped so that characters such as slashes stay inside one path segment.
    /// </summary>
    private static string Url(string project) =>
        $"agent-ops/session-costs/{Uri.EscapeDataString(project)}";

    private sealed record UpsertResult(IReadOnlyList<UpsertItem>? Sessions);

    private sealed record UpsertItem(string SessionId, string Status);

    private sealed record WithdrawResult(string SessionId, int RemovedRows);
}
