/*
 * Identifies the engine behind a model by sending a one-token, non-streaming chat completion and
 * flattening the response's runtime object into string pairs. Any handled failure becomes a
 * warning and a null result instead of an exception.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace PriroTec.LmStudio;

/// <summary>
/// Yanit veren motorun kimligi: /api/v0/chat/completions yanitindaki <c>runtime</c> nesnesi (name, version).
/// Okunamazsa uyari yazilir ve null doner.
/// </summary>
public static class RuntimeIdentityReader
{
    public static async Task<IReadOnlyDictionary<string, string>?> ReadAsync(
        HttpClient http, string modelKey, List<string>? warnings, CancellationToken ct = default)
    {
        // The filter catches HTTP, JSON and cancellation errors only while the caller's token is
        // not cancelled. A client timeout therefore becomes a warning, but a real cancellation
        // propagates.
        try
        {
            using var response = await http.PostAsJsonAsync("/api/v0/chat/completions", new
            {
                model = modelKey,
                messages = new[] { new { role = "user", content = "1" } },
                max_tokens = 1,
                stream = false,
            }, ct);
            response.EnsureSuccessStatusCode();
            var root = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct)).RootElement;
            if (root.TryGetProperty("runtime", out var runtime) && runtime.ValueKind == JsonValueKind.Object)
                return LmStudioJson.Flatten(runtime);
            warnings?.Add("motor kimligi okunamadi: yanit 'runtime' tasimiyor");
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            warnings?.Add($"motor kimligi okunamadi ({e.Message})");
        }
        return null;
    }
}
