/*
 * Runs a background loop that periodically asks a freshly scoped TurnOrchestrator to sweep
 * finished turns, then logs the outcome. Closed turns are logged on every pass, but warnings and
 * failures are logged only when newly seen, tracked in lastWarnings across passes.
 */
using PriroTec.Conductor.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>Biten turlari her Turns.FinishedTurnSweepSeconds saniyede bir supuren
/// arka plan hizmeti; deger sifir ya da altindaysa supurme kapalidir.</summary>
public sealed class TurnFinishedSweepService : BackgroundService
{
    readonly IServiceScopeFactory scopes;
    readonly IOptions<ConductorOptions> options;
    readonly TimeProvider clock;
    readonly ILogger<TurnFinishedSweepService> logger;
    /// <summary>
    /// Warning and failure texts from the last successful pass; it is replaced, not merged, each
    /// time.
    /// </summary>
    HashSet<string> lastWarnings = new(StringComparer.Ordinal);

    public TurnFinishedSweepService(IServiceScopeFactory scopes,
        IOptions<ConductorOptions> options, TimeProvider clock,
        ILogger<TurnFinishedSweepService> logger)
    {
        this.scopes = scopes;
        this.options = options;
        this.clock = clock;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The interval is read once at start; zero or less ends the service without any sweep.
        var seconds = options.Value.Turns.FinishedTurnSweepSeconds;
        if (seconds <= 0)
        {
            logger.LogWarning("Biten tur supurmesi KAPALI (Turns.FinishedTurnSweepSeconds={Seconds}): " +
                              "isi biten turlar koordinatorun close_turn'una kalir.", seconds);
            return;
        }
        // Ticks come from the injected TimeProvider. The first sweep runs one full interval after
        // start, not at once, and cancellation ends the wait and the loop.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(seconds), clock);
        while (await timer.WaitForNextTickAsync(stoppingToken))
            await SweepOnceAsync(stoppingToken);
    }

    internal async Task<TurnSweepReport?> SweepOnceAsync(CancellationToken ct)
    {
        try
        {
            // A new scope per pass gives each sweep its own TurnOrchestrator.
            using var scope = scopes.CreateScope();
            var orchestrator = scope.ServiceProvider.GetRequiredService<TurnOrchestrator>();
            var report = await orchestrator.SweepFinishedTurnsAsync(ct);
            foreach (var closed in report.Closed)
                logger.LogInformation("{FinishedTurnSweep}", closed);
            // kalici uyari ayni turda surur; her tarama loga basmak yerine yalniz
            // degisim bildirilir.
            var current = report.Warnings.Concat(report.Failures).ToHashSet(StringComparer.Ordinal);
            // Passes reporting {A,B}, then {B}, then {A,B} log A and B, then nothing, then A
            // again, because a warning that disappears is forgotten.
            foreach (var warning in current.Where(w => !lastWarnings.Contains(w)))
                logger.LogWarning("{FinishedTurnSweep}", warning);
            lastWarnings = current;
            return report;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // tarama dusse de surec ayakta kalir; sonraki taramada tekrar denenir
            logger.LogError(ex, "Biten tur supurmesi dustu; sonraki taramada tekrar denenecek.");
            // A failed pass leaves lastWarnings unchanged, while cancellation still propagates.
            return null;
        }
    }
}
