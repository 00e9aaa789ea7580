/*
 * Maps one entry of the models array into a record, treating each missing or wrongly typed field
 * as empty, false or null rather than failing.
 */
using System.Text.Json;

namespace PriroTec.LmStudio;

/// <summary>Katalogdaki bir model: anahtar, yuklu mu, yuklu pencere, yetenekler ve beyan edilen reasoning secenekleri.</summary>
public sealed record LmStudioModelInfo(
    string Key,
    bool Loaded,
    long? LoadedContextLength,
    long? MaxContextLength,
    IReadOnlyList<string> Capabilities,
    IReadOnlyList<string>? ReasoningAllowedOptions)
{
    /// <summary>GET /api/v1/models dizisindeki bir kaydi okur.</summary>
    internal static LmStudioModelInfo From(JsonElement model)
    {
        var instances = model.TryGetProperty("loaded_instances", out var li) && li.ValueKind == JsonValueKind.Array
            ? li.EnumerateArray().ToList() : [];
        var caps = model.TryGetProperty("capabilities", out var c) && c.ValueKind == JsonValueKind.Object ? c : default;
        // Capabilities are the names of properties whose value is literally true, so an
        // object-valued "reasoning" entry is not listed here.
        var flags = caps.ValueKind == JsonValueKind.Object
            ? caps.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.True).Select(p => p.Name).ToList()
            : [];
        // Allowed options are taken as text via ToString, and stay null, not empty, when the
        // reasoning object or its array is absent.
        IReadOnlyList<string>? reasoning = caps.ValueKind == JsonValueKind.Object
            && caps.TryGetProperty("reasoning", out var r) && r.ValueKind == JsonValueKind.Object
            && r.TryGetProperty("allowed_options", out var o) && o.ValueKind == JsonValueKind.Array
            ? o.EnumerateArray().Select(e => e.ToString()).ToList()
            : null;
        // A missing key becomes the empty string; the loaded context length comes only from the
        // first loaded instance's config.
        return new LmStudioModelInfo(LmStudioJson.Str(model, "key") ?? "", instances.Count > 0,
            instances.Count > 0 && instances[0].TryGetProperty("config", out var cfg) ? LmStudioJson.Long(cfg, "context_length") : null,
            LmStudioJson.Long(model, "max_context_length"), flags, reasoning);
    }
}
