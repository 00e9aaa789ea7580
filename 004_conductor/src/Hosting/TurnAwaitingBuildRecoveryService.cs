using PriroTec.Conductor.Dispatch.Turns;

namespace PriroTec.Conductor.Hosting;

/// <summary>Acilista yeniden baslatmada asili kalmis awaiting-build turlarini bir kez cozer
/// (<see cref="TurnOrchestrator.RecoverAwaitingBuilds"/>): build beklemesi surer ya da tur birakilir.</summary>
public sealed class TurnAwaitingBuildRecoveryService(
    IServiceScopeFactory scopes, ILogger<TurnAwaitingBuildRecoveryService> logger) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var scope = scopes.CreateScope();
            var recovery = scope.ServiceProvider.GetRequiredService<TurnOrchestrator>().RecoverAwaitingBuilds();
            foreach (var settled in recovery.Settled)
                logger.LogInformation("Build bekleyen tur surduruldu: {Turn}", settled);
            foreach (var release in recovery.Releases)
                logger.LogWarning("Build bekleyen tur birakildi: {Turn}", release);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Kurtarma dusse de servis ayakta kalir; asili turlar yerinde durur.
            logger.LogError(ex, "Build bekleyen turlarin kurtarilmasi dustu.");
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
