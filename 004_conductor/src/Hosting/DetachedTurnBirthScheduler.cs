using PriroTec.Conductor.Dispatch.Turns;

namespace PriroTec.Conductor.Hosting;

/// <summary>Tur dogumlarini istekten kopuk arka planda kosturur; kapanista bekleyen dogumlar beklenir.</summary>
public sealed class DetachedTurnBirthScheduler(ILogger<DetachedTurnBirthScheduler> logger, CancellationToken stopping)
    : ITurnBirthScheduler, IShutdownDrain
{
    private readonly BackgroundRuns runs = new(stopping);

    public void Run(Func<CancellationToken, Task> work) =>
        runs.Run(async ct =>
        {
            try { await work(ct); }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                logger.LogError(ex, "Arka plan tur dogumu dustu.");
            }
        });

    public Task DrainAsync(CancellationToken cancellationToken) => runs.DrainAsync(cancellationToken);
}
