/*
 * Probes LM Studio in steps: the named client's base address, then the fetched catalog, then
 * optionally one model in it. Each failing step returns early with its reason. Measured is false
 * only when no address is set, and Ok is false when the catalog can't be read or the requested
 * model isn't listed.
 */
using PriroTec.LmStudio;

namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>
/// LM Studio'yu "lmstudio" istemcisiyle olcer: adres yoksa olculmedi, katalog okunamazsa ulasilamadi;
/// model verildiyse katalogda olmasi da aranir.
/// </summary>
public sealed class LmStudioBackendProbe(IHttpClientFactory factory) : ILocalBackendProbe
{
    public async Task<LocalBackendReading> ProbeAsync(string? model = null, CancellationToken ct = default)
    {
        // A client without a base address yields null here, which means the URL is not configured.
        var address = factory.CreateClient(LmStudioHttpClient.Name).BaseAddress?.ToString().TrimEnd('/');
        if (address is null)
            return new(false, false, "", null, null, "LM Studio adresi ayarli degil (lmstudio.base.url)");
        var catalog = await LmStudioAvailabilityOverlay.FetchCatalogAsync(factory, ct);
        if (!catalog.IsMeasured)
            return new(true, false, address, null, null, $"LM Studio {address} okunamadi: {catalog.Unreachable}");
        var loaded = catalog.Models.Values.Count(m => m.Loaded);
        var summary = $"LM Studio {address}: {catalog.Models.Count} model, {loaded} yuklu";
        if (model is null)
            return new(true, true, address, catalog.Models.Count, loaded, summary);
        // A listed model counts as ok even when it isn't loaded; only its absence from the catalog
        // makes the reading not ok.
        return catalog.Models.TryGetValue(model, out var info)
            ? new(true, true, address, catalog.Models.Count, loaded, $"{summary}; '{model}' {(info.Loaded ? "yuklu" : "yuklu degil")}")
            : new(true, false, address, catalog.Models.Count, loaded, $"{summary}; '{model}' katalogda yok");
    }
}
