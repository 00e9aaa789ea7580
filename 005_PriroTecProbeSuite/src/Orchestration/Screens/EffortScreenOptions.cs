using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Evidence;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>Options for one run of the effort screen.</summary>
public sealed record EffortScreenOptions(
    string ModelKey,
    string RunId,
    string OutDir,
    IReadOnlyList<string> Efforts)
{
    public ScreenConfigPinCatalog? ConfigPins { get; init; }

    public string? ConfigRoot { get; init; }

    public string? EngineLogRoot { get; init; }

    public int Repeats { get; init; } = 5;

    /// <summary>Per-request timeout; defaults to the screen's own default.</summary>
    public TimeSpan RequestTimeout { get; init; } = EffortScreen.DefaultRequestTimeout;
}

/// <summary>
/// Classifies how the engine reacted to a requested effort, read from the
/// engine's own log lines.
/// </summary>
public static class EffortReactions
{
    /// <summary>No notice named the requested effort: it was accepted.</summary>
    public const string Kabul = "kabul";

    /// <summary>
    /// The engine replaced the requested effort with another setting.
    /// </summary>
    public const string FallingBack = "falling-back";

    /// <summary>
    /// The engine skipped the requested setting.
    /// </summary>
    public const string Skipping = "skipping";

    /// <summary>
    /// The engine's log was not observed, so no reaction could be read.
    /// </summary>
    public const string Gozlenmedi = "gozlenmedi";

    private static readonly System.Text.RegularExpressions.Regex FallbackTarget =
        new(
            @"Falling back to reasoning setting '([^']+)'",
            System.Text.RegularExpressions.RegexOptions.Compiled
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex SupportedList =
        new(
            @"Supported settings:\s*((?:'[^']+'(?:,\s*)?)+)",
            System.Text.RegularExpressions.RegexOptions.Compiled
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex Quoted =
        new(
            @"'([^']+)'",
            System.Text.RegularExpressions.RegexOptions.Compiled
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The text that precedes the setting name in a log notice about a
    /// reasoning setting.
    /// </summary>
    public const string LogMarker = "Reasoning setting '";

    /// <summary>
    /// Reads one request's reaction to the requested effort from the engine's
    /// log: unobserved, accepted when no notice names the setting, skipped, or
    /// fallen back (with the setting fallen back to, when the notice names it).
    /// </summary>
    /// <param name="requested">The effort this request asked for.</param>
    public static (string Reaction, string? FellBackTo) Classify(
        bool observed,
        IReadOnlyList<string> lines,
        string requested)
    {
        if (!observed) return (Gozlenmedi, null);

        var own = lines.Where(l => l.Contains(LogMarker + requested + "'", StringComparison.Ordinal))
            .ToList();

        if (own.Count == 0) return (Kabul, null);

        if (own.Any(l => l.Contains("Skipping", StringComparison.Ordinal))) return (Skipping, null);

        var fallback = own.Select(l => FallbackTarget.Match(l))
            .FirstOrDefault(m => m.Success)?.Groups[1].Value;

        return (FallingBack, fallback);
    }

    /// <summary>
    /// The settings the engine reports as supported, parsed from its own log
    /// message; <c>null</c> when no such message is present.
    /// </summary>
    public static IReadOnlyList<string>? SupportedSettings(IReadOnlyList<string> lines)
    {
        var match = lines.Select(l => SupportedList.Match(l)).FirstOrDefault(m => m.Success);

        if (match is null) return null;

        return [.. Quoted.Matches(match.Groups[1].Value)
            .Select(m => m.Groups[1].Value)];
    }
}

/// <summary>
/// The closed set of verdicts of the calibration matrix.
/// </summary>
public static class EffortVerdicts
{
    /// <summary>
    /// The engine applied the requested effort.
    /// </summary>
    public const string Kullanilabilir = "KULLANILABILIR";

    /// <summary>
    /// The effort setting had no demonstrated effect.
    /// </summary>
    public const string Etkisiz = "ETKISIZ";

    /// <summary>
    /// Nothing could be measured for this row.
    /// </summary>
    public const string Olculemedi = "OLCULEMEDI";

    /// <summary>The closed verdict set.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Kullanilabilir,
        Etkisiz,
        Olculemedi,
    ];
}

/// <summary>
/// How often one reason occurred, ordered by count descending and then by
/// reason.
/// </summary>
public sealed record EffortReasonCount(string Reason, int Count)
{
    public static IReadOnlyList<EffortReasonCount> Of(IEnumerable<string> reasons) =>
    [
        .. reasons.OfType<string>()
            .GroupBy(r => r, StringComparer.Ordinal)
            .Select(g => new EffortReasonCount(g.Key, g.Count()))
            .OrderByDescending(r => r.Count)
            .ThenBy(r => r.Reason, StringComparer.Ordinal)
    ];
}

/// <summary>
/// The distribution of a set of token samples: count, median, minimum and
/// maximum.
/// </summary>
public sealed record EffortVolume(int N, double Median, int Min, int Max)
{
    public static EffortVolume? Of(IReadOnlyCollection<int> samples)
    {
        if (samples.Count == 0) return null;

        var ordered = samples.Order().ToArray();
        var number = ordered.Length / 2;

        // An even N has two middle values; the median is their average.
        var median = ordered.Length % 2 == 1
            ? ordered[number]
            : (ordered[number - 1] + ordered[number]) / 2.0;

        return new EffortVolume(ordered.Length, median, ordered[0], ordered[^1]);
    }

    public bool DisjointFrom(EffortVolume other) =>
        Max < other.Min || other.Max < Min;
}
