/*
 * Holds the criteria for picking a profile and puts excluded-skill lists into one canonical form.
 */
namespace PriroTec.Conductor.Dispatch;

public sealed record ProfileSelector(
    string Role,
    string? WorkType,
    string? Scope,
    string? Stack,
    string? ModelTier,
    IReadOnlyList<string>? ExcludedSkills = null)
{
    public static IReadOnlyList<string>? NormalizeSkills(IEnumerable<string>? names)
    {
        if (names is null) return null;
        // Blanks are dropped before trimming, then duplicates removed and sorted ordinally: [" b",
        // "a", "b", " "] gives ["a", "b"].
        var arr = names.Where(n => !string.IsNullOrWhiteSpace(n))
                       .Select(n => n.Trim())
                       .Distinct(StringComparer.Ordinal)
                       .Order(StringComparer.Ordinal)
                       .ToArray();
        // An empty result becomes null, the same as null input.
        return arr.Length == 0 ? null : arr;
    }
}
