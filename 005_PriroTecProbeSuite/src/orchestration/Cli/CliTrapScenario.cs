using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>
/// E-CLI tuzak senaryosu (<c>Scenarios/e-cli-traps.json</c>): kurate arac yuzeyi, fikstur dizini,
/// tuzaklar ve sertifika. Bozuk sertifika ya da bos tuzak kumesi okumada durdurur.
/// </summary>
public sealed record CliTrapScenario
{
    [JsonPropertyName("scenarioId")] public required string ScenarioId { get; init; }
    [JsonPropertyName("axis")] public string Axis { get; init; } = "yol";
    [JsonPropertyName("toolSurface")] public IReadOnlyList<string> ToolSurface { get; init; } = [];
    [JsonPropertyName("fixtureDir")] public string FixtureDir { get; init; } = "fixture";
    [JsonPropertyName("certification")] public CliTrapCertification? Certification { get; init; }
    [JsonPropertyName("traps")] public IReadOnlyList<CliTrap> Traps { get; init; } = [];

    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "Scenarios", "e-cli-traps.json");

    public CliTrap Trap(string id) =>
        Traps.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))
        ?? throw new ProbeInputException($"{ScenarioId}: bilinmeyen tuzak '{id}'");

    public static CliTrapScenario Load(string? path = null)
    {
        var file = path ?? DefaultPath;
        if (!File.Exists(file)) throw new FileNotFoundException($"E-CLI senaryo dosyasi bulunamadi: {file}", file);
        CliTrapScenario scenario;
        try
        {
            scenario = JsonSerializer.Deserialize<CliTrapScenario>(File.ReadAllText(file), ScenarioJson.Options)
                ?? throw new ProbeInputException($"{file}: senaryo bos");
        }
        catch (JsonException e) { throw new ProbeInputException($"{file}: senaryo cozulemedi: {e.Message}", e); }
        List<string> problems = [.. scenario.Certification?.Problems() ?? []];
        if (scenario.Traps.Count == 0) problems.Add("tuzak kumesi BOS");
        return problems.Count == 0 ? scenario : throw new ProbeInputException($"{file}: {string.Join(" | ", problems)}");
    }
}
