namespace PriroTec.LmStudio;

/// <summary>Tek modelin katalog kaydi (GET /api/v1/models icinden anahtarla).</summary>
public sealed class LmStudioModelCatalog(HttpClient http)
{
    /// <summary>Katalogda yoksa null.</summary>
    public async Task<LmStudioModelInfo?> GetAsync(string modelKey, CancellationToken ct = default) =>
        (await LmStudioJson.ModelsAsync(http, ct)).EnumerateArray()
            .Select(LmStudioModelInfo.From)
            .FirstOrDefault(m => string.Equals(m.Key, modelKey, StringComparison.OrdinalIgnoreCase));
}
