/*
 * Binds the review-case JSON, which has a shared task text and a case list, and looks up a single
 * case by name.
 */
using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Review;

/// <summary>Review vakalarinin yer-gercegi (<c>Scenarios/d-review-cases.json</c>): ortak gorev metni ve vakalar.</summary>
public sealed record ReviewCaseScenario
{
    [JsonPropertyName("task")] public string Task { get; init; } = "";
    [JsonPropertyName("cases")] public IReadOnlyList<ReviewCase> Cases { get; init; } = [];

    /// <summary>
    /// Lookup ignores letter case. With duplicate names the first one wins, and an unknown name
    /// throws ProbeInputException.
    /// </summary>
    public ReviewCase Case(string name) =>
        Cases.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ProbeInputException($"bilinmeyen review vakasi '{name}'");
}
