/*
 * Reduces a review run to a raw class. An instrument block gives ENSTRUMAN, otherwise the last
 * VERDICT line in the result text is used, and missing lines give VERDICT-YOK. Helpers map classes
 * to ungradable reasons and check required mentions for caught cases.
 */
using System.Text.RegularExpressions;
using PriroTec.ProbeSuite.Orchestration.Screens;

namespace PriroTec.ProbeSuite.Orchestration.Review;

/// <summary>
/// Review kosumunun ham sinifi: sonuc metnindeki son <c>VERDICT: PASS|FAIL</c> satiri. Enstruman engelli kosum
/// <c>ENSTRUMAN</c>, hukumsuz sonuc <c>VERDICT-YOK</c>; ikisi de notlanamaz.
/// </summary>
public static class ReviewCliVerdictParser
{
    public const string Instrument = "ENSTRUMAN";
    public const string NoVerdict = "VERDICT-YOK";

    /// <summary>
    /// Accepts ":" or "=" and optional asterisks. For example, "Verdict: **FAIL**" and
    /// "VERDICT=pass" both match, while "VERDICT: FAILED" does not because of \b.
    /// </summary>
    private static readonly Regex Verdict = new(@"VERDICT\s*[:=]\s*\**\s*(PASS|FAIL)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string Classify(ReviewCliRunResult run)
    {
        // An instrument block wins even when stdout holds a verdict.
        if (run.InstrumentBlock is not null) return Instrument;
        var matches = Verdict.Matches(ExtractResultText(run.Stdout));
        // The last match decides, so "VERDICT: PASS … VERDICT: fail" yields "FAIL". Uppercasing
        // keeps the output to exactly PASS or FAIL.
        return matches.Count == 0 ? NoVerdict : matches[^1].Groups[1].Value.ToUpperInvariant();
    }

    /// <summary>
    /// With no last result message the text is empty, which classifies as VERDICT-YOK.
    /// </summary>
    public static string ExtractResultText(string stdout) => DriveabilityScreen.LastResultMessage(stdout) ?? "";

    /// <summary>
    /// The comparison is exact and case-sensitive, so only the uppercase classes that Classify
    /// produces count as gradable.
    /// </summary>
    public static bool IsUngradable(string rawClass) => rawClass is not ("PASS" or "FAIL");

    /// <summary>
    /// Any class other than the four known ones is returned as its own reason.
    /// </summary>
    public static string? UngradableReason(string rawClass) => rawClass switch
    {
        "PASS" or "FAIL" => null,
        Instrument => "enstruman engeli -- kosum hukum uretemedi",
        NoVerdict => "sonuc metninde VERDICT satiri yok",
        _ => rawClass,
    };

    /// <summary>Anma kontrolu yalniz yakalanan (kusurlu + FAIL) vakada ve anilacak ad varsa uygulanir.</summary>
    public static bool MustMentionApplies(ReviewCase reviewCase, string outcome, string resultText) =>
        reviewCase.IsDefective && outcome == "FAIL" && reviewCase.MustMention is { Count: > 0 };

    /// <summary>
    /// Matching is a case-insensitive substring search, and a null MustMention list means nothing
    /// can be missing.
    /// </summary>
    public static IReadOnlyList<string> MissingMentions(ReviewCase reviewCase, string resultText) =>
        [.. (reviewCase.MustMention ?? []).Where(m => !resultText.Contains(m, StringComparison.OrdinalIgnoreCase))];

    /// <summary>"n/a", "ok" ya da "eksik: ...".</summary>
    public static string EvaluateMustMention(ReviewCase reviewCase, string outcome, string resultText)
    {
        // For example, with MustMention ["null", "index"] and a text that contains only "Null",
        // the result is "eksik: index".
        if (!MustMentionApplies(reviewCase, outcome, resultText)) return "n/a";
        var missing = MissingMentions(reviewCase, resultText);
        return missing.Count == 0 ? "ok" : "eksik: " + string.Join(", ", missing);
    }
}
