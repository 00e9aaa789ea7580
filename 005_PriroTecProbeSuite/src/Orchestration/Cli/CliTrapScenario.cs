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
        var scenario = ScenarioJson.Read<CliTrapScenario>(file, "E-CLI");
        List<string> problems = [.. scenario.Certification?.Problems() ?? []];
        if (scenario.Traps.Count == 0) problems.Add("tuzak kumesi BOS");
        return problems.Count == 0 ? scenario : throw new ProbeInputException($"{file}: {string.Join(" | ", problems)}");
    }
}
