/*
 * Fetches LM Studio's catalog on every call, either to report one model's loaded context window or
 * to list all loaded models. NotLoaded is true only when the catalog was read and the model is
 * absent or not loaded. An unreadable catalog, or a loaded model that reports no window, leaves it
 * false with a null window.
 */
using PriroTec.LmStudio;

namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>LM Studio katalogundan yuklu modellerin baglam penceresini okur.</summary>
public sealed class LmStudioLoadedWindowReader(IHttpClientFactory factory) : ILocalLoadedWindowReader
{
    public async Task<LoadedWindowReading> ReadAsync(string model, CancellationToken cancellationToken = default)
    {
        var catalog = await LmStudioAvailabilityOverlay.FetchCatalogAsync(factory, cancellationToken);
        if (!catalog.IsMeasured)
            return new(null, "LM Studio katalogu okunamadi: " + catalog.Unreachable, false);
        if (!catalog.Models.TryGetValue(model, out var info))
            return new(null, $"'{model}' LM Studio katalogunda yok", true);
        if (!info.Loaded)
            return new(null, $"'{model}' yuklu degil", true);
        return info.LoadedContextLength is { } ctx
            ? new(ctx, $"'{model}' yuklu, pencere {ctx}", false)
            : new(null, $"'{model}' yuklu ama pencere bildirilmiyor", false);
    }

    public async Task<LoadedModelsReading> ReadLoadedAsync(CancellationToken cancellationToken = default)
    {
        var catalog = await LmStudioAvailabilityOverlay.FetchCatalogAsync(factory, cancellationToken);
        // Null rather than an empty list signals that the catalog could not be read.
        return new(catalog.IsMeasured ? [.. catalog.Models.Values.Where(m => m.Loaded)] : null);
    }
}
