/*
 * Builds a live view of the server's model catalog through the named "lmstudio" client and turns
 * entries into tags and capability lists; a missing base address or a failed request yields an
 * unmeasured catalog with the reason text.
 */
namespace PriroTec.LmStudio;

/// <summary>
/// Canli katalog katmani: "lmstudio" istemcisiyle katalog okunur; okunamazsa olculmedi (neden adiyla).
/// Yuklu model "loaded" + "ctx:N" etiketini, yetenekler kendi adlarini tasir.
/// </summary>
public static class LmStudioAvailabilityOverlay
{
    public sealed record Catalog(bool IsMeasured, IReadOnlyDictionary<string, LmStudioModelInfo> Models, string? Unreachable);

    public static async Task<Catalog> FetchCatalogAsync(IHttpClientFactory factory, CancellationToken ct = default)
    {
        var http = factory.CreateClient("lmstudio");
        if (http.BaseAddress is null)
            return new Catalog(false, new Dictionary<string, LmStudioModelInfo>(), "lmstudio.base.url ayarli degil");
        try
        {
            // Keys are compared ignoring case, and when two entries share a key the first one
            // listed wins.
            var models = (await LmStudioJson.ModelsAsync(http, ct)).EnumerateArray().Select(LmStudioModelInfo.From)
                .GroupBy(m => m.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            return new Catalog(true, models, null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException && !ct.IsCancellationRequested)
        {
            // The filter excludes caller cancellation, so it propagates; other HTTP, timeout or
            // JSON failures become an unmeasured catalog with the exception message.
            return new Catalog(false, new Dictionary<string, LmStudioModelInfo>(), e.Message);
        }
    }

    /// <summary>
    /// A loaded model yields "loaded", plus "ctx:8192" when its loaded context length is 8192; an
    /// unloaded model yields no tags.
    /// </summary>
    public static IEnumerable<string> LiveTags(LmStudioModelInfo info) =>
        info.Loaded ? ["loaded", .. info.LoadedContextLength is { } ctx ? new[] { "ctx:" + ctx } : []] : [];

    public static List<string> LiveCapabilities(LmStudioModelInfo info) => [.. info.Capabilities];

    /// <summary>@quant son eki dusurulmus ayni model: temel adi ayni olan canli anahtar, yoksa null.</summary>
    public static string? FindKeyByBase(IEnumerable<string> liveKeys, string key) =>
        liveKeys.FirstOrDefault(k => string.Equals(Base(k), Base(key), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Everything before the first '@', so "org/model@q4" and "org/model@q8" share the base
    /// "org/model"; a key without '@' is its own base.
    /// </summary>
    private static string Base(string key) => key.Split('@')[0];
}
