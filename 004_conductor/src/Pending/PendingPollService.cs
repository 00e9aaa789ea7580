/*
 * Background loop that drives PendingMonitor at a fixed interval read once from
 * Pending.PollSeconds. Nothing is polled until the notice hub reports a listener; then one poll
 * runs at once and further polls follow each timer tick until the host stops.
 */
using PriroTec.Conductor.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Pending;

/// <summary>Bekleyenler tepsi bildirimi icin arka plan yoklamasi; <c>Pending.PollSeconds</c> 0 veya altindaysa yoklama kapalidir.</summary>
public sealed class PendingPollService : BackgroundService
{
    private readonly PendingMonitor monitor;
    private readonly PendingNoticeHub hub;
    private readonly IOptions<ConductorOptions> options;
    private readonly TimeProvider time;
    private readonly ILogger<PendingPollService> logger;

    public PendingPollService(
        PendingMonitor monitor,
        PendingNoticeHub hub,
        IOptions<ConductorOptions> options,
        TimeProvider time,
        ILogger<PendingPollService> logger)
    {
        this.monitor = monitor;
        this.hub = hub;
        this.options = options;
        this.time = time;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var seconds = options.Value.Pending.PollSeconds;
        // For example PollSeconds 0 or -5 logs a warning and ends the service without polling,
        // while 30 polls every 30 seconds.
        if (seconds <= 0)
        {
            logger.LogWarning("Bekleyenler yoklamasi KAPALI (Pending.PollSeconds={Seconds}): tepsi bildirimi uretilmez.", seconds);
            return;
        }

        // Cancellation is swallowed only when it comes from stoppingToken, so shutdown ends the
        // loop quietly while any other cancellation escapes.
        try
        {
            // Ilk yoklama, tepsi dinlemeye baslayinca yapilir.
            await hub.WaitForListenerAsync(stoppingToken);
            await PollOnceAsync(stoppingToken);
            // The timer runs on the injected TimeProvider; ticks that pass during a slow poll
            // collapse into one, so this loop never starts overlapping polls.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(seconds), time);
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await PollOnceAsync(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Tek tur calistirir; hatalar loglanir ve yoklama sonraki turda devam eder.</summary>
    internal async Task<PendingPollResult?> PollOnceAsync(CancellationToken ct)
    {
        // Any failure other than cancellation is logged and returned as null, which keeps the loop
        // alive; cancellation propagates to ExecuteAsync.
        try
        {
            var result = await monitor.PollAsync(ct);
            if (result.Skipped is { } skipped)
                logger.LogDebug("Bekleyenler yoklamasi atlandi: {Reason}", skipped);
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Bekleyenler yoklamasi dustu; sonraki turda tekrar denenecek.");
            return null;
        }
    }
}
