using System.Text.Json;
using PriroTec.Conductor.Settings.Secrets;

namespace PriroTec.Conductor.Dispatch.Discovery;

/// <summary>
/// Claude modelleri: Anthropic Models API (GET /v1/models, sayfali). Anahtar secret deposundan ya da
/// Conductor:Discovery:AnthropicApiKey'den; yoksa sonuc not-configured.
/// </summary>
public sealed class ClaudeModelDiscoveryProvider(HttpClient http, ConductorSecrets secrets) : IModelDiscoveryProvider
{
    static readonly Uri DefaultBase = new("https://api.anthropic.com/");

    public string Runner => Profiles.ExecutionProfileVocabulary.ClaudeCode;

    public bool SourceAuthoritative => true;

    public async Task<DiscoveryOutcome> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        var key = secrets.Get(SecretKeys.AnthropicApiKey);
        if (string.IsNullOrWhiteSpace(key))
            return new(DiscoveryOutcome.NotConfigured, [], $"Anthropic API anahtari yok ({SecretKeys.AnthropicApiKey.ConfigKey})");
        var models = new List<DiscoveredModel>();
        string? after = null;
        try
        {
            do
            {
                using var request = new HttpRequestMessage(HttpMethod.Get,
                    new Uri(http.BaseAddress ?? DefaultBase, "v1/models?limit=1000" + (after is null ? "" : "&after_id=" + Uri.EscapeDataString(after))));
                request.Headers.Add("x-api-key", key);
                request.Headers.Add("anthropic-version", "2023-06-01");
                using var response = await http.SendAsync(request, cancellationToken);
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                if (!response.IsSuccessStatusCode)
                    return DiscoveryOutcome.Unmeasured($"Anthropic Models API {(int)response.StatusCode}: {body}", models);
                using var doc = JsonDocument.Parse(body);
                foreach (var m in doc.RootElement.GetProperty("data").EnumerateArray())
                {
                    var id = m.GetProperty("id").GetString()!;
                    var label = m.TryGetProperty("display_name", out var d) ? d.GetString() ?? id : id;
                    models.Add(new DiscoveredModel(id, label, "discovered", [], []));
                }
                after = doc.RootElement.TryGetProperty("has_more", out var more) && more.GetBoolean()
                    ? doc.RootElement.GetProperty("last_id").GetString() : null;
            } while (after is not null);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException
            or InvalidOperationException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return DiscoveryOutcome.Unmeasured("Anthropic Models API okunamadi: " + ex.Message, models);
        }
        return DiscoveryOutcome.Measured(models);
    }
}
