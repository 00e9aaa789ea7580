using PriroTec.Conductor.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace PriroTec.Conductor.Status;

/// <summary>Sistem durumunun son olcumunu tutar; es zamanli olcumler <see cref="SingleFlight{T}"/> ile ayni tura katilir.
/// Scope duzenlemeleri son olcumun onerilerinden bulunur.</summary>
public sealed class SystemStatusMonitor(IServiceScopeFactory scopes, IHostApplicationLifetime lifetime) : IShutdownDrain
{
    private readonly SingleFlight<SystemStatusSnapshot> flight = new();
    private readonly object gate = new();
    private SystemStatusView view = new(null);

    public SystemStatusView View()
    {
        lock (gate) return view;
    }

    /// <summary>Yeni olcum baslatir ya da calisana katilir; sonuc son olcum olur.</summary>
    public Task<SystemStatusSnapshot> MeasureAsync(string trigger, CancellationToken ct) =>
        flight.JoinOrStart(() => RunAsync(trigger), ct);

    /// <summary>Yeniden olculen kalemleri (ayni anahtar) son olcumde degistirir.</summary>
    public void Replace(IReadOnlyList<StatusItem> items)
    {
        lock (gate)
        {
            if (view.Last is not { } last) return;
            var fresh = items.ToDictionary(i => i.Key, StringComparer.Ordinal);
            view = new(last with { Items = last.Items.Select(i => fresh.GetValueOrDefault(i.Key) ?? i).ToList() });
        }
    }

    public Task DrainAsync(CancellationToken cancellationToken) => flight.DrainAsync(cancellationToken);

    private async Task<SystemStatusSnapshot> RunAsync(string trigger)
    {
        await Task.Yield();
        using var scope = scopes.CreateScope();
        var snapshot = await scope.ServiceProvider.GetRequiredService<SystemStatusService>()
            .MeasureAsync(trigger, lifetime.ApplicationStopping);
        lock (gate) view = new(snapshot);
        return snapshot;
    }
}
