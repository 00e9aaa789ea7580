/*
 * Turns stored build jobs into gateway payloads and sends pending build summaries from an outbox.
 * SweepAsync takes a one-slot semaphore and reads up to 200 pending rows. For each row it loads
 * the job and its requesters, builds the payload with BuildSummaryComposer and posts it through
 * IBuildSummaryClient. The row is then marked sent, rejected or failed. Rejections and per-row
 * exceptions let the sweep go on, while any other non-accepted outcome ends the sweep early with a
 * report naming that outcome.
 */
using System.Net.Http.Json;
using PriroTec.Conductor.Dispatch.Builds;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Bir build isinin gateway'e POST edilecek payload'i.
/// JobId denetim/retry ipucu olarak payload'a girer.
/// </summary>
public sealed record BuildSummaryPayload(
    string JobId,
    string TaskRef,
    int PhaseNumber,
    string TreeKind,
    string? Trigger,
    string? AcceptLeg,
    string OpenedByDispatchId,
    string? DispatchAbsence,
    IReadOnlyList<string> SharedByDispatchIds,
    string? Commit,
    DateTime QueuedAt,
    DateTime? StartedAt,
    DateTime? FinishedAt,
    string Status,
    string? Outcome,
    string? Class,
    string? RepeatPriorJobId,
    bool? RepeatDiverged);

/// <summary>
/// Build ozetinin payload kompozisyonu: wire string'leri SqliteBuildJobStore.Wire,
/// zaman alanlari UtcDateTime.
/// </summary>
public static class BuildSummaryComposer
{
    /// <summary>
    /// Builds the payload from one job record and the requesters sharing it, converting every
    /// timestamp to a UTC DateTime. SharedByDispatchIds removes the opener's own dispatch id and
    /// drops duplicates with ordinal comparison, so requesters A, B, A on a job opened by A give
    /// [B].
    /// </summary>
    public static BuildSummaryPayload Compose(
        BuildJobRecord job, IReadOnlyList<BuildJobRequester> shares) =>
        new(
            JobId: job.Id,
            TaskRef: job.Request.TaskRef,
            PhaseNumber: job.Request.PhaseNumber,
            TreeKind: SqliteBuildJobStore.Wire(job.Request.TreeKind),
            Trigger: job.Request.Origin?.Trigger,
            AcceptLeg: job.Request.Accept?.Stage,
            OpenedByDispatchId: job.Request.DispatchId,
            DispatchAbsence: job.Request.DispatchAbsence,
            SharedByDispatchIds: shares
                .Select(s => s.DispatchId)
                .Where(id => !string.Equals(id, job.Request.DispatchId, StringComparison.Ordinal))
                .Distinct(StringComparer.Ordinal)
                .ToList(),
            Commit: job.Commit,
            QueuedAt: job.QueuedAt.UtcDateTime,
            StartedAt: job.StartedAt?.UtcDateTime,
            FinishedAt: job.FinishedAt?.UtcDateTime,
            Status: SqliteBuildJobStore.Wire(job.Status),
            Outcome: WireName(job.Outcome),
            Class: WireName(job.Class),
            RepeatPriorJobId: job.Repeat?.PriorJobId,
            RepeatDiverged: job.Repeat?.Diverged);

    // Wire'daki ad serilestiricinin urettigi addir.
    private static string? WireName<T>(T? value) where T : struct, Enum =>
        value is null
            ? null
            : System.Text.Json.JsonSerializer.Serialize(value.Value).Trim('"');
}

/// <summary>
/// Build ozetini gateway'e POST eder: agent-ops/build-summaries/{proje}.
/// </summary>
public sealed class GatewayBuildSummaryClient : IBuildSummaryClient
{
    private readonly IHttpClientFactory httpClientFactory;

    public GatewayBuildSummaryClient(IHttpClientFactory factory) => httpClientFactory = factory;

    /// <summary>
    /// The project name is escaped with Uri.EscapeDataString, so a slash or space in it stays
    /// inside one path segment of the URL.
    /// </summary>
    public Task<TurnSummarySendResult> SendAsync(
        string project, BuildSummaryPayload payload, CancellationToken ct) =>
        GatewaySummaryPost.SendAsync<BuildSummaryPayload>(
            httpClientFactory, "agent-ops/build-summaries/" + Uri.EscapeDataString(project), payload,
            "build-summaries", ct);
}

/// <summary>
/// Build ozeti outbox satirlarini gateway'e yollar.
///
/// Sweep tek bir SemaphoreSlim(1,1) gate'i ile seri calisir, cift gonderim yok.
/// Reddedilen satir 5. redde dead-letter'a duser; gecici bir hata taramayi durdurur.
/// Bir satirin istisnasi satira yazilir ve tarama surer.
/// </summary>
public sealed class BuildSummarySender
{
    private readonly IBuildJobStore store;
    private readonly IBuildSummaryOutbox outbox;
    private readonly IBuildSummaryClient client;
    private readonly ILogger<BuildSummarySender> logger;
    /// <summary>
    /// With a single permit, overlapping SweepAsync calls wait for each other instead of running
    /// over the same rows together.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly TimeProvider clock;

    public BuildSummarySender(
        IBuildJobStore store, IBuildSummaryOutbox outbox, IBuildSummaryClient client,
        ILogger<BuildSummarySender> logger, TimeProvider? timeProvider = null)
    {
        this.store = store;
        this.outbox = outbox;
        this.client = client;
        this.logger = logger;
        // Without a TimeProvider the system clock is used; a supplied one controls every timestamp
        // written to outbox rows.
        clock = timeProvider ?? TimeProvider.System;
    }

    public IBuildSummaryOutbox Outbox => outbox;

    public async Task<TurnSummarySweepReport> SweepAsync(CancellationToken ct = default)
    {
        // If cancellation fires while waiting, WaitAsync throws before the try block, so no
        // Release runs for a permit that was never taken.
        await gate.WaitAsync(ct);
        try
        {
            int attempted = 0, sent = 0, failed = 0;
            // At most 200 pending rows are handled in one sweep; any remaining rows wait for a
            // later sweep.
            foreach (BuildSummaryOutboxItem item in outbox.ListPending(200))
            {
                // Cancellation is checked once per row, so a row already being sent finishes or
                // fails on its own token.
                ct.ThrowIfCancellationRequested();
                attempted++;
                try
                {
                    BuildJobRecord? job = store.Get(item.JobId);
                    // A row whose job no longer exists is marked failed and counted, and the sweep
                    // moves on to the next row.
                    if (job is null)
                    {
                        outbox.MarkFailed(item.JobId, "build deposunda is yok -- ozet kurulamaz", clock.GetUtcNow());
                        failed++;
                        continue;
                    }
                    BuildSummaryPayload payload = BuildSummaryComposer.Compose(
                        job, store.ListRequests(job.Id));
                    TurnSummarySendResult result =
                        await client.SendAsync(job.Request.Project, payload, ct);
                    if (result.Outcome == TurnSummarySendOutcome.Accepted)
                    {
                        // The sent count only goes up when MarkSent returns true; a false result
                        // adds no count but still skips to the next row.
                        if (outbox.MarkSent(item.JobId, item.Version, result.Status, clock.GetUtcNow()))
                        {
                            sent++;
                        }
                        continue;
                    }

                    // When the result carries no error text, the outcome's enum name is stored as
                    // the error.
                    string error = result.Error ?? result.Outcome.ToString();
                    failed++;
                    if (result.Outcome == TurnSummarySendOutcome.Rejected)
                    {
                        // MarkRejected is given a limit of 5; a true return is logged as the row
                        // reaching dead-letter, and a false one as the row staying queued.
                        if (outbox.MarkRejected(item.JobId, error, clock.GetUtcNow(), 5))
                        {
                            logger.LogError(
                                "Build ozeti {Max}. kez reddedildi ({JobId}); satir DEAD-LETTER'a dustu: {Error}",
                                5, item.JobId, error);
                            continue;
                        }
                        logger.LogWarning("Build ozeti reddedildi ({JobId}); satir kuyrukta kaldi: {Error}",
                            item.JobId, error);
                        continue;
                    }

                    // Any outcome other than Accepted or Rejected marks this row failed and
                    // returns at once, so later rows are left untouched. The report reason has the
                    // form "Outcome: error".
                    outbox.MarkFailed(item.JobId, error, clock.GetUtcNow());
                    logger.LogWarning("Build ozeti gonderimi durdu ({Outcome}, {JobId}); satirlar kuyrukta kaldi: {Error}",
                        result.Outcome, item.JobId, error);
                    return new TurnSummarySweepReport(attempted, sent, failed, $"{result.Outcome}: {error}");
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // The catch filter only applies when the token is not cancelled. A
                    // cancellation exception therefore leaves the method after the finally block
                    // releases the gate.
                    failed++;
                    MarkRowFailure(item.JobId, ex);
                }
            }
            return new TurnSummarySweepReport(attempted, sent, failed, null);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Stores "tarama hatasi: " followed by the exception type name and message on the row. If
    /// saving that fails, the second error is only logged, so one broken row cannot end the sweep.
    /// </summary>
    private void MarkRowFailure(string jobId, Exception ex)
    {
        string error = "tarama hatasi: " + ex.GetType().Name + ": " + ex.Message;
        logger.LogError(ex, "Build ozeti satiri islenemedi ({JobId}); satir kuyrukta kaldi, tarama suruyor.", jobId);
        try
        {
            outbox.MarkFailed(jobId, error, clock.GetUtcNow());
        }
        catch (Exception persist)
        {
            logger.LogError(persist,
                "Build ozeti satirinin hatasi kuyruga YAZILAMADI ({JobId}): {Error}", jobId, error);
        }
    }
}
