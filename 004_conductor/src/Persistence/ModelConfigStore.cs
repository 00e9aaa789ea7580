using System.Text.Json;
using PriroTec.Conductor.Dispatch.Discovery;

namespace PriroTec.Conductor.Persistence;

/// <summary>Eski model-config.json deposu (runner -> ayar); yalniz SQLite'a tasima icin okunur.</summary>
public sealed class ModelConfigStore(string path)
{
    /// <summary>Dosyadaki runner ayarlari; dosya bossa bos sozluk.</summary>
    public IReadOnlyDictionary<string, RunnerModelConfig> Snapshot() =>
        JsonSerializer.Deserialize<Dictionary<string, RunnerModelConfig>>(File.ReadAllText(path),
            new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new();
}
