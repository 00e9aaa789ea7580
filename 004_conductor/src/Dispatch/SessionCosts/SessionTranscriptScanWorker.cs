/*
 * Runs the session transcript scanner on a fixed interval as a hosted background service, logging
 * each pass. The interval is read once at startup, and a value of zero or less makes the service
 * return without scanning. The first scan runs immediately, and later scans run on each timer tick
 * until the host stops.
 */
using PriroTec.Conductor.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.SessionCosts;

/// <summary>
/// Periyodik oturum-transcript taraması. <c>SessionCosts:ScanSeconds</c> sıfır ya da negatifse
/// tarama kapalıdır.
/// </summary>
public sealed class SessionTranscriptScanWorker : BackgroundService
{
    private readonly SessionTranscriptScanner scanner;
    private readonly IOptions<ConductorOptions> options;
    private readonly ILogger<SessionTranscriptScanWorker> logger;

    public SessionTranscriptScanWorker(
        SessionTranscriptScanner scanner,
        IOptions<ConductorOptions> options,
        ILogger<SessionTranscriptScanWorker> logger)
    {
        this.scanner = scanner;
        this.options = options;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The interval is read only here. A different value takes effect only when the service
        // starts again.
        var seconds = options.Value.SessionCosts.ScanSeconds;
        if (seconds <= 0)
        {
            logger.LogInformation("Oturum maliyeti taramasi KAPALI (SessionCosts:ScanSeconds={Seconds}).", seconds);
            return;
        }

        // For example, ScanSeconds=300 gives a tick every five minutes. The do-while runs the
        // first scan before the first wait.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(seconds));
        do
        {
            try
            {
                var report = await scanner.ScanAsync(stoppingToken);
                // A pass where every file is unchanged and nothing failed writes no log, which
                // keeps idle ticks quiet.
                if (report.Parsed > 0 || report.Failed > 0)
                    logger.LogInformation(
                        "Oturum maliyeti taramasi: {Files} dosya, {Parsed} okundu ({Lines} satir), {Unchanged} degismedi, {Failed} okunamadi, {Enqueued} oturum kuyruga alindi.",
                        report.Files, report.Parsed, report.ParsedLines, report.Unchanged, report.Failed, report.Enqueued);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any exception other than cancellation is logged and swallowed, so one failed
                // pass does not stop later ticks. Cancellation propagates and ends the loop.
                logger.LogError(ex, "Oturum maliyeti taramasi dustu; sonraki taramada tekrar denenecek.");
            }
        } while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
