/*
 * Binds the review-CLI delivery scenario JSON and refuses to load one whose certification block is
 * missing or reports problems. LoadWithCases also reads the case file, checks that it is
 * non-empty, and returns the two together.
 */
using System.Text.Json.Serialization;
using PriroTec.ProbeSuite.Orchestration.Cli;

namespace PriroTec.ProbeSuite.Orchestration.Review;

/// <summary>
/// Review-CLI teslim senaryosu (<c>Scenarios/d-review-cli.json</c>): rubrik, vaka kumesi, pinli taban,
/// salt-okunur arac yuzeyi, vaka diff dizini ve kriter.
/// </summary>
public sealed record ReviewCliScenario
{
    [JsonPropertyName("scenarioId")] public required string ScenarioId { get; init; }
    /// <summary>
    /// Defaults apply when the JSON omits the property.
    /// </summary>
    [JsonPropertyName("axis")] public string Axis { get; init; } = "kabiliyet/review";
    [JsonPropertyName("label")] public string Label { get; init; } = "";
    [JsonPropertyName("rubric")] public string Rubric { get; init; } = "";
    [JsonPropertyName("caseSetId")] public string CaseSetId { get; init; } = "";
    [JsonPropertyName("topology")] public string Topology { get; init; } = ProbeTopologies.CuratedCli;
    /// <summary>
    /// Without a baselineRef the baseline resolves from "HEAD".
    /// </summary>
    [JsonPropertyName("baselineRef")] public string BaselineRef { get; init; } = "HEAD";
    [JsonPropertyName("toolSurface")] public IReadOnlyList<string> ToolSurface { get; init; } = [];
    [JsonPropertyName("caseDiffDir")] public string CaseDiffDir { get; init; } = "";
    [JsonPropertyName("certification")] public ReviewCliCertification? Certification { get; init; }

    /// <summary>
    /// Both default paths are relative to the application base directory, not the working
    /// directory.
    /// </summary>
    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "Scenarios", "d-review-cli.json");
    public static string DefaultCasesPath => Path.Combine(AppContext.BaseDirectory, "Scenarios", "d-review-cases.json");

    /// <summary>
    /// Throws ProbeInputException naming the scenario when no certification block is present.
    /// </summary>
    public ReviewCliCertification RequireCertification() =>
        Certification ?? throw new ProbeInputException($"{ScenarioId}: certification blogu yok");

    /// <summary>
    /// A null path falls back to DefaultPath.
    /// </summary>
    public static ReviewCliScenario Load(string? path = null)
    {
        var scenario = ScenarioJson.Read<ReviewCliScenario>(path ?? DefaultPath, "review");
        // Load requires the certification twice over: it must exist, and its Problems() list must
        // be empty.
        var problems = scenario.RequireCertification().Problems();
        // Problems are joined with " | ". For example, id "s1" with problems "a" and "b" gives
        // "s1: a | b".
        return problems.Count == 0 ? scenario : throw new ProbeInputException($"{scenario.ScenarioId}: {string.Join(" | ", problems)}");
    }

    public static (ReviewCliScenario Scenario, ReviewCaseScenario Cases) LoadWithCases(string? path = null, string? casesPath = null)
    {
        // The case file is read and checked before the scenario itself, so an empty case set fails
        // before any certification check.
        var cases = ScenarioJson.Read<ReviewCaseScenario>(casesPath ?? DefaultCasesPath, "review");
        // The error names whichever cases path was actually used.
        return cases.Cases.Count == 0
            ? throw new ProbeInputException($"{casesPath ?? DefaultCasesPath}: vaka kumesi BOS")
            : (Load(path), cases);
    }
}
