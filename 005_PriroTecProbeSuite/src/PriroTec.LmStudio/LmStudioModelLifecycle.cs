/*
 * Lists, loads and unloads model instances over the server's REST endpoints; listing reuses the
 * shared models fetch, and unloading everything lists first and then unloads each instance id in
 * turn.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace PriroTec.LmStudio;

/// <summary>
/// LM Studio REST v1 uzerinden model yasam dongusu: yuklu ornekler (GET /api/v1/models, loaded_instances),
/// yukleme (POST /api/v1/models/load) ve bosaltma (POST /api/v1/models/unload).
/// </summary>
public sealed class LmStudioModelLifecycle(HttpClient http)
{
    public async Task<IReadOnlyList<LmStudioLoadedInstance>> ListLoadedAsync(CancellationToken ct = default)
    {
        var list = new List<LmStudioLoadedInstance>();
        foreach (var model in (await LmStudioJson.ModelsAsync(http, ct)).EnumerateArray())
        {
            // Entries without a loaded_instances array are skipped, not treated as errors.
            if (!model.TryGetProperty("loaded_instances", out var instances) || instances.ValueKind != JsonValueKind.Array) continue;
            var key = LmStudioJson.Str(model, "key") ?? "";
            // An instance without an id falls back to the model key, and one without a config gets
            // an empty map.
            foreach (var i in instances.EnumerateArray())
                list.Add(new LmStudioLoadedInstance(LmStudioJson.Str(i, "id") ?? key, key,
                    LmStudioJson.Flatten(i.TryGetProperty("config", out var c) ? c : default)));
        }
        return list;
    }

    public async Task<LmStudioLoadResult> LoadAsync(
        string modelKey, long? contextLength = null, bool? flashAttention = null, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object> { ["model"] = modelKey, ["echo_load_config"] = true };
        // Context length and flash attention are added only when given, so a null leaves them out
        // of the request body.
        if (contextLength is { } ctx) body["context_length"] = ctx;
        if (flashAttention is { } fa) body["flash_attention"] = fa;
        using var response = await http.PostAsJsonAsync("/api/v1/models/load", body, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        // The body is read before the status check so a rejection can carry the server's text and
        // status code.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"yukleme reddedildi ({(int)response.StatusCode}): {text}", null, response.StatusCode);
        var root = JsonDocument.Parse(text).RootElement;
        // The instance id comes from instance_id, or from model_instance_id when that is absent; a
        // missing load_config gives an empty map.
        return new LmStudioLoadResult(LmStudioJson.Str(root, "status"),
            LmStudioJson.Str(root, "instance_id") ?? LmStudioJson.Str(root, "model_instance_id"),
            LmStudioJson.Flatten(root.TryGetProperty("load_config", out var c) ? c : default));
    }

    public async Task UnloadAsync(string instanceId, CancellationToken ct = default)
    {
        using var response = await http.PostAsJsonAsync("/api/v1/models/unload", new { instance_id = instanceId }, ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Yuklu her ornegi bosaltir; bosaltilan sayisini doner.</summary>
    public async Task<int> UnloadAllAsync(CancellationToken ct = default)
    {
        var loaded = await ListLoadedAsync(ct);
        // Unloads run one after another; the first failure stops the loop and no count is
        // returned.
        foreach (var instance in loaded) await UnloadAsync(instance.Id, ct);
        return loaded.Count;
    }
}
