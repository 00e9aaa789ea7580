namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>One code-layer's outcome.</summary>
public sealed record CodeLayerLog(
    string LayerId, CodeCheck Check, int? ExitCode, TimeSpan Duration, string Detail);

/// <summary>The ground-truth verdict for one Code-task run.</summary>
public sealed record CodeGroundTruthReport(
    CodeRunOutcome Outcome, IReadOnlyList<CodeLayerLog> Layers);

/// <summary>
/// Extracts the simple names of failed test cases from the captured console
/// output of a <c>dotnet test</c> run.
/// </summary>
public static class CodeAcceptanceOutput
{
    /// <summary>
    /// Parses <paramref name="output"/> for lines that, once trimmed, start with
    /// <c>"Failed "</c>. The token after that prefix, cut at the first space,
    /// <c>[</c> or <c>(</c>, is reduced to its last dot-segment. Names are
    /// returned once each, in the order they first appear; output without such
    /// lines yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> FailedCases(string output)
    {
        var names = new List<string>();
        foreach (var raw in output.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith("Failed ", StringComparison.Ordinal)) continue;
            var rest = line.Substring("Failed ".Length).Trim();
            // Drop any trailing suffix such as the " [123 ms]" duration dotnet appends.
            var bracketAt = rest.IndexOfAny(new[] { ' ', '[', '(' });
            if (bracketAt > 0) rest = rest.Substring(0, bracketAt);
            if (rest.Length == 0) continue;
            var lastDot = rest.LastIndexOf('.');
            var simple = lastDot >= 0 && lastDot < rest.Length - 1 ? rest.Substring(lastDot + 1) : rest;
            if (!names.Contains(simple, StringComparer.Ordinal)) names.Add(simple);
        }
        return names;
    }
}
