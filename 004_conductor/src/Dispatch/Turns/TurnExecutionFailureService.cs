/*
 * Runs a background loop that periodically has a TurnOrchestrator sweep turns that could not be
 * executed mid-turn, passing in the injected watch object that every sweep shares, and logs each
 * warning it returns. The interval comes from configuration; a zero or negative value skips the
 * loop and logs a warning instead. Each sweep resolves the orchestrator from a fresh DI scope.
 * Errors other than cancellation are logged, and sweeping continues on the next tick.
 */
using PriroTec.Conductor.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Tur ortasinda yurutulemez kaymis turlari tutan arka plan tarayicisi.
/// </summary>
public sealed class TurnExecutionFailureService : BackgroundService
{
    private readonly IServiceScopeFactory scopes;
    private readonly TurnExecutionFailureWatch watch;
    private readonly IOptions<ConductorOptions> options;
    private readonly TimeProvider clock;
    private readonly ILogger<TurnExecutionFailureService> logger;

    public TurnExecutionFailureService(
        IServiceScopeFactory scopes,
        TurnExecutionFailureWatch watch,
        IOptions<ConductorOptions> options,
        TimeProvider clock,
        ILogger<TurnExecutionFailureService> logger)
    {
        this.scopes = scopes;
        this.watch = watch;
        this.options = options;
        this.clock = clock;
        this.logger = logger;
    }

    /// <inheritdoc/>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var seconds = options.Value.Turns.ExecutionFailureSweepSeconds;
        if (seconds <= 0)
        {
            logger.LogWarning(
                "Tur ortasi yurutme hatasi tarayicisi KAPALI (Turns.ExecutionFailureSweepSeconds={Seconds}): tur ortasinda yurutulemeyen turlar fallback'e gecmez ve kodlu kayit yazilmaz.",
                seconds);
            return;
        }
        // The first tick comes one full interval after start, so a 30-second setting runs the
        // first sweep at 30 seconds, not immediately.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(seconds), clock);
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            await SweepOnceAsync(stoppingToken);
        }
    }

    /// <summary>Bir tarama (test icin cagrilabilir).</summary>
    internal async Task SweepOnceAsync(CancellationToken ct)
    {
        try
        {
            // Disposing the scope after each pass also disposes the scoped services resolved for
            // that sweep.
            using var scope = scopes.CreateScope();
            var orchestrator = scope.ServiceProvider.GetRequiredService<TurnOrchestrator>();
            var warnings = await orchestrator.SweepExecutionFailuresAsync(watch, ct);
            foreach (var warning in warnings)
            {
                logger.LogWarning("{ExecutionFailure}", warning);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets cancellation propagate so shutdown ends the loop, while any other
            // failure is swallowed so one bad sweep does not stop later ones.
            logger.LogError(ex,
                "Tur ortasi yurutme hatasi taramasi dustu; sonraki taramada tekrar denenecek.");
        }
    }
}
