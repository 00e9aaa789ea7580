/*
 * Shared JSON helpers for the server's responses: typed property reads that return null instead of
 * throwing, an object flattener, and the models-list fetch that catalog and lifecycle calls start
 * from.
 */
using System.Globalization;
using System.Text.Json;

namespace PriroTec.LmStudio;

/// <summary>LM Studio yanitlarinin ortak okumalari.</summary>
internal static class LmStudioJson
{
    /// <summary>Duz nesneyi metin sozlugune indirger (sayi/bool ham metin, ic nesne JSON).</summary>
    public static IReadOnlyDictionary<string, string> Flatten(JsonElement element)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Non-object input, including a default element, yields an empty map.
        if (element.ValueKind != JsonValueKind.Object) return map;
        foreach (var p in element.EnumerateObject())
            map[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText();
        return map;
    }

    public static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Fractional or out-of-range numbers fail TryGetInt64 and read as null, like missing or
    /// non-number properties.
    /// </summary>
    public static long? Long(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;

    /// <summary>
    /// Parses flattened text, so a stored "4096" reads as 4096 while "4096.0" or a missing key
    /// reads as null.
    /// </summary>
    public static long? Long(IReadOnlyDictionary<string, string> map, string key) =>
        map.TryGetValue(key, out var text) && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>GET /api/v1/models govdesindeki model dizisi.</summary>
    public static async Task<JsonElement> ModelsAsync(HttpClient http, CancellationToken ct)
    {
        using var response = await http.GetAsync("/api/v1/models", ct);
        response.EnsureSuccessStatusCode();
        var root = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct)).RootElement;
        // Clone detaches the array from the parsed document so it stays usable after return; a
        // body without a models array raises a JsonException.
        return root.TryGetProperty("models", out var models) && models.ValueKind == JsonValueKind.Array
            ? models.Clone()
            : throw new JsonException("/api/v1/models yaniti 'models' dizisi tasimiyor");
    }
}
