using System.Text.Json.Serialization;
using PriroTec.ProbeSuite.Orchestration.Cli;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>
/// C-CLI kod gorevi senaryosu (<c>Scenarios/c-code-tasks.json</c>): korpus, pinli taban, kosum konisi,
/// gizli yollar, degisiklik kapisi, eksen bildirimleri, sertifika ve gorevler. Sozlesme ihlali okumada durdurur.
/// </summary>
public sealed record CodeTaskScenario
{
    [JsonPropertyName("scenarioId")] public required string ScenarioId { get; init; }
    [JsonPropertyName("axis")] public string Axis { get; init; } = "kabiliyet/kod";
    [JsonPropertyName("corpusId")] public string? CorpusId { get; init; }
    [JsonPropertyName("topology")] public string Topology { get; init; } = ProbeTopologies.CuratedCli;
    [JsonPropertyName("baselineRef")] public string? BaselineRef { get; init; }
    [JsonPropertyName("runCone")] public IReadOnlyList<string> RunCone { get; init; } = [];
    [JsonPropertyName("buildClosure")] public IReadOnlyList<string> BuildClosure { get; init; } = [];
    [JsonPropertyName("mustNotBeVisible")] public IReadOnlyList<string> MustNotBeVisible { get; init; } = [];
    [JsonPropertyName("toolSurface")] public IReadOnlyList<string> ToolSurface { get; init; } = [];
    [JsonPropertyName("changeGate")] public CodeChangeGateConfig? ChangeGate { get; init; }
    [JsonPropertyName("groundTruth")] public CodeGroundTruth? GroundTruth { get; init; }
    [JsonPropertyName("axes")] public IReadOnlyList<CodeAxisDeclaration> Axes { get; init; } = [];
    [JsonPropertyName("certification")] public CodeTaskCertification? Certification { get; init; }
    [JsonPropertyName("tasks")] public IReadOnlyList<CodeTask> Tasks { get; init; } = [];

    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "Scenarios", "c-code-tasks.json");

    /// <summary>Worktree'de acilan yollar: kosum konisi ve derleme kapanisi.</summary>
    [JsonIgnore] public IReadOnlyList<string> MaterializedPaths => [.. RunCone.Concat(BuildClosure).Distinct(StringComparer.Ordinal)];

    public CodeTask Task(string id) =>
        Tasks.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))
        ?? throw new ProbeInputException($"{ScenarioId}: bilinmeyen gorev '{id}'");

    public CodeTaskCertification RequireCertification() =>
        Certification ?? throw new ProbeInputException($"{ScenarioId}: certification blogu yok");

    public IReadOnlyList<string> RequireToolSurface() =>
        ToolSurface.Count > 0 ? ToolSurface : throw new ProbeInputException($"{ScenarioId}: toolSurface BOS -- kurate yuzey zorunlu");

    public static CodeTaskScenario Load(string? path = null)
    {
        var file = path ?? DefaultPath;
        var s = ScenarioJson.Read<CodeTaskScenario>(file, "C-CLI");

        List<string> p = [.. s.RequireCertification().Problems(), .. s.GroundTruth?.Problems() ?? []];
        p.AddRange(CodeAxisDeclaration.RequiredIds.Where(id => !s.Axes.Any(a => a.Id == id)).Select(id => $"axes['{id}'] bildirilmemis"));
        p.AddRange(s.Axes.Where(a => a.Detector is not null).SelectMany(a => a.Detector!.Problems(a.Id)));
        p.AddRange(s.Tasks.Where(t => t.Acceptance is not null).SelectMany(t => t.Acceptance!.Problems(t.Id)));
        if (s.Tasks.Count == 0) p.Add("gorev kumesi BOS");
        return p.Count == 0 ? s : throw new ProbeInputException($"{file}: {string.Join(" | ", p)}");
    }
}
