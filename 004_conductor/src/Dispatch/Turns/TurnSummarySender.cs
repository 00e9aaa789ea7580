using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The result of one gateway send. On a 2xx reply the verdict is the result body's "status",
/// not the HTTP code.
/// </summary>
public sealed record TurnSummarySendResult(
    TurnSummarySendOutcome Outcome,
    string? Status = null,
    string? Error = null,
    int? HttpStatus = null);

/// <summary>One JSON body to the named gateway client; failures come back as a result, and
/// Rejected reaches the caller un-retried.</summary>
internal static class GatewaySummaryPost
{
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    private const int ErrorBodyLimit = 300;

    /// <summary>One POST; a 2xx body's top-level "status" is the reported verdict (null when absent).</summary>
    public static Task<TurnSummarySendResult> SendAsync<T>(
        System.Net.Http.IHttpClientFactory factory, string url, T payload, string surface,
        CancellationToken ct)
        => SendAsync<UpsertResult>(factory, (http, token) => http.PostAsJsonAsync(url, payload, Json, token),
            surface, result => result?.Status, ct);

    /// <summary>
    /// The request family, carrier-agnostic: the HTTP policy (terminal vs retryable failures, the
    /// status shapes) lives here once, and the caller only supplies the send and the reader of
    /// the reply's status.
    /// </summary>
    public static async Task<TurnSummarySendResult> SendAsync<TResult>(
        System.Net.Http.IHttpClientFactory factory,
        System.Func<System.Net.Http.HttpClient, CancellationToken,
            Task<System.Net.Http.HttpResponseMessage>> send,
        string surface, System.Func<TResult, string?> statusOf, CancellationToken ct)
    {
        var http = factory.CreateClient(GatewayTurnSummaryClient.ClientName);
        HttpResponseMessage reply;
        try
        {
            reply = await send(http, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException
            || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return new TurnSummarySendResult(TurnSummarySendOutcome.Unavailable,
                Error: $"{surface} ulasilamadi: {ex.Message}");
        }
        using var response = reply;

        if (response.IsSuccessStatusCode)
        {
            string? status;
            try
            {
                var result = await response.Content.ReadFromJsonAsync<TResult>(Json, ct);
                status = statusOf(result!);
            }
            catch (Exception ex)
            {
                return new TurnSummarySendResult(TurnSummarySendOutcome.Unavailable,
                    Error: $"{surface} body 2xx okundu ama cozumlenemedi: {ex.Message}",
                    HttpStatus: (int)response.StatusCode);
            }
            return new TurnSummarySendResult(TurnSummarySendOutcome.Accepted, Status: status,
                HttpStatus: (int)response.StatusCode);
        }

        var body = await response.Content.ReadAsStringAsync(ct);
        var error = $"{surface} HTTP {(int)response.StatusCode}: {Clip(body)}";
        return (int)response.StatusCode switch
        {
            400 or 401 or 403 or 422 => new TurnSummarySendResult(TurnSummarySendOutcome.Rejected,
                Error: error, HttpStatus: (int)response.StatusCode),
            429 => new TurnSummarySendResult(TurnSummarySendOutcome.Unavailable,
                Error: error + " (sinir — sonraki taramada tekrar denenecek)",
                HttpStatus: (int)response.StatusCode),
            >=500 => new TurnSummarySendResult(TurnSummarySendOutcome.Unavailable,
                Error: error + " (sunucu — sonraki taramada tekrar denenecek)",
                HttpStatus: (int)response.StatusCode),
            _ => new TurnSummarySendResult(TurnSummarySendOutcome.Unavailable, Error: error,
                HttpStatus: (int)response.StatusCode)
        };
    }

    private static string Clip(string text) => text.Length <= ErrorBodyLimit
        ? text
        : text[..ErrorBodyLimit] + "...";

    private sealed record UpsertResult(string? Status);
}

/// <summary>
/// The gateway boundary: a named HttpClient from the factory; shared transport code lives in
/// <see cref="GatewaySummaryPost"/>.
/// </summary>
public sealed class GatewayTurnSummaryClient : ITurnSummaryClient
{
    /// <summary>The named-client key. A code constant rather than configuration: the upstream's
    /// stable identity, not an installation-specific location.</summary>
    public const string ClientName = "agent-ops-telemetry";

    private readonly System.Net.Http.IHttpClientFactory factory;

    public GatewayTurnSummaryClient(System.Net.Http.IHttpClientFactory factory) => this.factory = factory;

    public Task<TurnSummarySendResult> SendAsync(string project, TurnSummaryPayload payload, CancellationToken ct)
        => GatewaySummaryPost.SendAsync(factory,
            $"agent-ops/turn-summaries/{Uri.EscapeDataString(project)}", payload, "turn-summaries", ct);
}

/// <summary>A sweep's verdict, disclosed. A transport failure never throws out of the sweep.</summary>
public sealed record TurnSummarySweepReport(int Attempted, int Sent, int Failed, string? Stopped);

/// <summary>
/// Reads pending rows, composes at send time, POSTs, and marks each from the per-row "status".
/// A rejected row is marked and the sweep goes on; any other send failure stops the sweep and
/// the rows retry on the next one.
/// </summary>
public sealed class TurnSummarySender(
    ITurnLedger ledger,
    ITurnSummaryOutbox outbox,
    ITurnSummaryClient client,
    ILogger<TurnSummarySender> logger,
    PriroTec.Conductor.Dispatch.Builds.IBuildJobStore? builds = null,
    TimeProvider? timeProvider = null)
{
    public const int SweepLimit = 200;

    /// <summary>
    /// A row the gateway has rejected this many times is a poison message, not an outage:
    /// it leaves the pending scan (DEAD) so one malformed row does not stay in the queue forever.
    /// </summary>
    public const int MaxRejections = 5;

    // One sweep at a time: the background tick and a manual sweep would otherwise double-send.
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly TimeProvider clock = timeProvider ?? TimeProvider.System;

    public ITurnSummaryOutbox Outbox => outbox;

    public async Task<TurnSummarySweepReport> SweepAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            var attempted = 0;
            var sent = 0;
            var failed = 0;

            foreach (var item in outbox.ListPending(SweepLimit))
            {
                ct.ThrowIfCancellationRequested();
                attempted++;
                try
                {
                    var entry = ledger.Find(item.DispatchId);
                    if (entry is null)
                    {
                        outbox.MarkFailed(item.DispatchId,
                            ConductorMessages.Text("turn.summary.ledger.row.missing"), clock.GetUtcNow());
                        failed++;
                        continue;
                    }

                    // Composed at send time: a repair landing before now is part of this row.
                    var payload = TurnSummaryComposer.Compose(
                        entry, ledger.ListUsage(entry.DispatchId),
                        TurnSummaryComposer.ResolveBuild(entry, builds),
                        ledger.ListTurnCloses(entry.DispatchId),
                        ledger.ListTurnKeys(entry.DispatchId));
                    var result = await client.SendAsync(entry.Project, payload, ct);

                    if (result.Outcome == TurnSummarySendOutcome.Accepted)
                    {
                        if (outbox.MarkSent(item.DispatchId, item.Version, result.Status, clock.GetUtcNow()))
                            sent++;
                        // A stale version (live write landed mid-flight) marks nothing and stays
                        // pending; the updated row goes out next sweep.
                        continue;
                    }

                    var error = result.Error ?? result.Outcome.ToString();
                    if (result.Outcome == TurnSummarySendOutcome.Rejected)
                    {
                        // Terminal for this row, never for the queue: the rejection count moves
                        // the row to DEAD past MaxRejections.
                        var dead = outbox.MarkRejected(item.DispatchId, error, clock.GetUtcNow(),
                            maxRejections: MaxRejections);
                        failed++;
                        if (dead)
                            logger.LogError(
                                "Tur ozeti {Max}. kez reddedildi ({DispatchId}); satir DEAD-LETTER'a " +
                                "dustu, taramaya girmez (defter yazimi yeniden kuyruga alir): {Error}",
                                MaxRejections, item.DispatchId, error);
                        else
                            logger.LogWarning("Tur ozeti reddedildi ({DispatchId}); satir kuyrukta " +
                                "kaldi: {Error}", item.DispatchId, error);
                        continue;
                    }

                    outbox.MarkFailed(item.DispatchId, error, clock.GetUtcNow());
                    failed++;
                    logger.LogWarning(
                        "Tur ozeti gonderimi durdu ({Outcome}, {DispatchId}); satirlar kuyrukta " +
                        "kaldi, sonraki taramada tekrar denenecek: {Error}",
                        result.Outcome, item.DispatchId, error);
                    // A transport failure stops the sweep; the remaining rows wait for the next one.
                    return new TurnSummarySweepReport(attempted, sent, failed, $"{result.Outcome}: {error}");
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // A carrier per row: one row's composition, ledger or outbox fault must not abort
                    // the sweep.
                    failed++;
                    MarkRowFailure(item.DispatchId, ex);
                }
            }

            return new TurnSummarySweepReport(attempted, sent, failed, null);
        }
        finally
        {
            gate.Release();
        }
    }

    private void MarkRowFailure(string dispatchId, Exception ex)
    {
        var error = ConductorMessages.Text("turn.summary.sweep.row.failed",
            ("exceptionType", ex.GetType().Name),
            ("error", ex.Message));
        logger.LogError(ex, "Tur ozeti satiri islenemedi ({DispatchId}); satir kuyrukta kaldi, " +
            "tarama suruyor.", dispatchId);
        try
        {
            outbox.MarkFailed(dispatchId, error, clock.GetUtcNow());
        }
        catch (Exception markEx)
        {
            // The outbox itself is the faulting party; the row stays pending regardless, so
            // the fault is logged rather than rethrown (a carrier that rethrows defeats the
            // row carrier it sits inside).
            logger.LogError(markEx, "Tur ozeti satirinin hatasi kuyruga YAZILAMADI ({DispatchId}): {Error}",
                dispatchId, error);
        }
    }
}
