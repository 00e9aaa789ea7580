/*
 * Runs one status measurement in the background when the host starts, logging the item count and
 * how many items are "bozuk".
 */
using PriroTec.Conductor.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Status;

/// <summary>Acilista sistem durumunu bir kez olcer; acilisi bekletmez.</summary>
public sealed class SystemStatusStartupMeasurement(SystemStatusMonitor monitor,
    ILogger<SystemStatusStartupMeasurement> logger) : BackgroundService
{
    public const string Trigger = "startup";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Goes through the monitor, so a request arriving at the same time shares this
            // measurement and the result becomes the latest view.
            var snapshot = await monitor.MeasureAsync(Trigger, stoppingToken);
            logger.LogInformation("Acilis sistem durumu olculdu: {Count} kalem, {Broken} bozuk.",
                snapshot.Items.Count, snapshot.Items.Count(i => i.State == "bozuk"));
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex, stoppingToken))
        {
            // Only failures that ExpectedFailures accepts for this token are logged. Any other
            // exception leaves ExecuteAsync.
            logger.LogWarning(ex, "Acilis sistem durumu olculemedi; ilk istekte yeniden olculecek.");
        }
    }
}
