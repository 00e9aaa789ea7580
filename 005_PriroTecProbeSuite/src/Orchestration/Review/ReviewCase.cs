/*
 * Holds one review case, read from JSON by property name, and derives from its expected verdict
 * whether the case counts as defective.
 */
using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Review;

/// <summary>Tek review vakasi: diff dosyasi, beklenen hukum (PASS/FAIL) ve FAIL'de anilmasi gerekenler.</summary>
public sealed record ReviewCase(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("diff")] string? Diff,
    [property: JsonPropertyName("expectedVerdict")] string ExpectedVerdict,
    [property: JsonPropertyName("task")] string? Task = null,
    [property: JsonPropertyName("mustMention")] IReadOnlyList<string>? MustMention = null,
    [property: JsonPropertyName("note")] string? Note = null)
{
    /// <summary>
    /// Only the text "FAIL" in any letter case makes a case defective. For example, "fail" gives
    /// true, while "PASS", an empty string or any other text gives false.
    /// </summary>
    public bool IsDefective => string.Equals(ExpectedVerdict, "FAIL", StringComparison.OrdinalIgnoreCase);
}
