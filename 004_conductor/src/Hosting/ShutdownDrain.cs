using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Hosting;

/// <summary>
/// Host kapanırken arka plan işlerinin bitmesini bekleyen sahibin sözleşmesi
/// (<see cref="ShutdownDrainService"/>).
/// </summary>
public interface IShutdownDrain
{
    /// <summary>Sahibin bekleyen işleri bitince tamamlanır; iptal, kapanış süresinin
    /// dolduğunu bildirir.</summary>
    Task DrainAsync(CancellationToken cancellationToken);

    /// <summary>Sahibin beklendiği aşama; aynı aşamadakiler birlikte beklenir.</summary>
    public ShutdownDrainStage Stage => ShutdownDrainStage.Run;
}
