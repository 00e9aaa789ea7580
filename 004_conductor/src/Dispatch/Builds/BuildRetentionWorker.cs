namespace PriroTec.Conductor.Dispatch.Builds;

using PriroTec.Conductor.Diagnostics;
using Microsoft.Extensions.Hosting;

/// <summary>
/// <see cref="BuildRetention"/> ile belirlenen pencereden eski build islerini
/// duzenli olarak temizleyen arka plan iscisi.
/// </summary>
/// <remarks>
/// Ilk kosum acilista gerceklesir; sonraki kosumlar <see cref="Interval"/> ile
/// planlanir. Beklenen bir hata loglanir ve sonraki kosumda yeniden denenir.
/// </remarks>
public sealed class BuildRetentionWorker : BackgroundService
{
    /// <summary>Arka plan kosumlari arasindaki zaman.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromDays(1);

    private readonly IBuildJobStore store;
    private readonly TimeProvider clock;
    private readonly ILogger<BuildRetentionWorker> log;

    /// <summary>Isciyi kurar.</summary>
    /// <param name="store">Build is deposu.</param>
    /// <param name="clock">Zaman kaynagi; kesim buradan turetilir.</param>
    /// <param name="logger">Loglayici.</param>
    public BuildRetentionWorker(IBuildJobStore store, TimeProvider clock, ILogger<BuildRetentionWorker> logger) {
    this.store = store;
    this.clock = clock;
    this.log = logger;
}

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(Interval);
        while (true)
        {
            try
            {
                // Kesim saatten turetilir ve yuvarlanmaz.
                var cutoff = this.clock.GetUtcNow() - BuildRetention.Window;
                var report = this.store.Prune(cutoff);
                this.log.LogInformation(
                    "Build retention ({Window} gun, sinir {Cutoff:o}): {Groups} (task, faz) grubu silindi -- {Jobs} is, {Requests} paylasan istek, {Accepts} kabul olcumu; acik is/tur nedeniyle tutulan grup {Kept}.",
                    BuildRetention.Window.TotalDays, cutoff,
                    report.Groups, report.Jobs, report.Requests, report.Accepts,
                    report.KeptForOpenWork);
            }
            catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
            {
                this.log.LogError(ex,
                    "Build retention kosumu dustu; sonraki kosumda yeniden denenecek.");
            }

            if (!await timer.WaitForNextTickAsync(stoppingToken)) return;
        }
    }
}
