/*
 * Turns a list of per-case review rollups into one axis Result carrying an outcome class, an
 * optional recall and paired score and detail notes. ScoreRollups runs its checks in a fixed
 * order: an empty list, then coverage of gradable cases against the certification floor, then an
 * empty recall denominator. Only after those does it band recall against OpenMin and RedBelow and
 * apply the false-alarm ceiling. The private helpers build the blocked, undefined and band notes,
 * while Counts and Pct supply the shared tally text and percentage formatting. Every result is
 * assembled through Make.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PriroTec.ProbeSuite.Orchestration.Review;

/// <summary>
/// Scores review-axis case rollups: recall over graded defective cases, a coverage
/// floor that marks the instrument as blocked, and a false-alarm allowance (K2)
/// that keeps a passing recall from certifying.
/// </summary>
public static class ReviewAxisScorer
{
    /// <summary>
    /// Copies score.Text and detail.Text into the positional text fields and also keeps the full
    /// notes in the init properties, so readers of either form see the same wording.
    /// </summary>
    public static Result Make(
        RunbookOutcomeClass outcome,
        double? recall,
        CodedNote score,
        CodedNote detail,
        IReadOnlyList<ReviewCaseRollup> cases)
        => new(outcome, recall, score.Text, detail.Text, cases)
        {
            ScoreNote = score,
            DetailNote = detail,
        };

    public static Result ScoreRollups(
        string label,
        IReadOnlyList<ReviewCaseRollup> rollups,
        ReviewCertification certification)
    {
        // An empty list is reported as an instrument block with no recall, which also keeps the
        // coverage division below from dividing by a zero count.
        if (rollups.Count == 0)
        {
            return Make(
                RunbookOutcomeClass.ToolBlocked,
                null,
                CodedNote.Of("probe.score.review.empty", "0 vaka @ " + label, ("label", label)),
                CodedNote.Of("probe.axis.review.empty", "kosum kaydi vaka uretmedi"),
                rollups);
        }

        int gradable = rollups.Count(r => r.Outcome != ReviewCaseOutcome.Ungradable);
        // Coverage is the share of cases not marked Ungradable. Example: 7 gradable of 10 gives
        // 0.7, and with a floor of 0.8 the run stops as ToolBlocked before any recall is computed.
        double coverage = (double)gradable / rollups.Count;
        double floor = certification.Denominator.CoverageFloor;
        CodedNote counts = Counts(rollups);
        if (coverage < floor)
        {
            return CoverageFloorResult(label, rollups, gradable, coverage, floor, counts);
        }

        int caught = rollups.Count(r => r.Outcome == ReviewCaseOutcome.Caught);
        int missed = rollups.Count(r => r.Outcome == ReviewCaseOutcome.Missed);
        int falseAlarms = rollups.Count(r => r.Outcome == ReviewCaseOutcome.FalseAlarm);
        // Only Caught and Missed cases form the recall denominator. CleanOk and FalseAlarm cases
        // never enter it, so a set holding only clean cases reaches zero here.
        int defects = caught + missed;
        if (defects == 0)
        {
            return EmptyDenominatorResult(label, rollups, counts);
        }

        double recall = (double)caught / defects;
        // A blank or whitespace-only criterion version counts as absent, so neither the text
        // suffix nor the note argument carries it.
        string? criterionVersion = string.IsNullOrWhiteSpace(certification.CriterionVersion)
            ? null
            : certification.CriterionVersion;
        string criterionSuffix = criterionVersion is null ? "" : " [kriter " + criterionVersion + "]";
        double percent = ProbeNoteCodes.Percent(recall);
        CodedNote scoreNote = CodedNote.Of(
            "probe.score.review.recall",
            $"recall {caught}/{defects} (%{Pct(recall)}) @ {label}{criterionSuffix}",
            ("caught", caught),
            ("defects", defects),
            ("percent", percent),
            ("label", label),
            ("criterionVersion", criterionVersion));

        // OpenMin is checked first, so if the thresholds overlap, Passed wins. Example: 9/10 = 0.9
        // with OpenMin 0.85 is Passed, and 6/10 with RedBelow 0.7 is AxisRed. Any value between
        // the two thresholds falls to Measured.
        RunbookOutcomeClass band = recall >= certification.OpenMin
            ? RunbookOutcomeClass.Passed
            : recall < certification.RedBelow
                ? RunbookOutcomeClass.AxisRed
                : RunbookOutcomeClass.Measured;
        CodedNote bandNote = BandNote(band, caught, defects, recall, percent, certification);
        string bandText = bandNote.Text;

        // Only a Passed band is downgraded here. Example: 3 false alarms against a maximum of 2
        // turn Passed into Measured, while the recall is still reported and the offending case
        // names are listed.
        if (falseAlarms > certification.FalseAlarmMax && band == RunbookOutcomeClass.Passed)
        {
            string[] alarmCases = rollups
                .Where(r => r.Outcome == ReviewCaseOutcome.FalseAlarm)
                .Select(r => r.Name)
                .ToArray();
            string alarmList = string.Join(", ", alarmCases);
            CodedNote alarmNote = CodedNote.Of(
                "probe.axis.review.alarm.blocked",
                $"ANCAK yanlis alarm tavani asildi: {falseAlarms} > {certification.FalseAlarmMax} "
                + $"({alarmList}); kapi temiz diff'i durdurmaya basladigi anda ADAY olamaz (karar K2).",
                ("alarms", falseAlarms),
                ("falseAlarmMax", certification.FalseAlarmMax),
                ("cases", alarmCases));
            return Make(
                RunbookOutcomeClass.Measured,
                recall,
                scoreNote,
                CodedNote.Compose(
                    $"{bandText} -- {alarmNote.Text} {counts.Text}",
                    bandNote,
                    ("notes", alarmNote),
                    ("counts", counts)),
                rollups);
        }

        // For Measured or AxisRed bands, exceeding the false-alarm ceiling only adds a note and
        // leaves the band unchanged.
        CodedNote? exceededNote = falseAlarms > certification.FalseAlarmMax
            ? CodedNote.Of(
                "probe.axis.review.alarm.exceeded",
                $"Yanlis alarm tavani da asildi ({falseAlarms} > {certification.FalseAlarmMax}).",
                ("alarms", falseAlarms),
                ("falseAlarmMax", certification.FalseAlarmMax))
            : null;
        string exceededText = exceededNote is null ? "" : " " + exceededNote.Text;
        return Make(
            band,
            recall,
            scoreNote,
            CodedNote.Compose(
                $"{bandText}.{exceededText} {counts.Text}",
                bandNote,
                ("notes", exceededNote),
                ("counts", counts)),
            rollups);
    }

    /// <summary>
    /// Returns ToolBlocked with no recall. The detail note reports the gradable count, the coverage
    /// percentage and the floor, with the outcome tallies appended as a counts argument.
    /// </summary>
    private static Result CoverageFloorResult(
        string label,
        IReadOnlyList<ReviewCaseRollup> rollups,
        int gradable,
        double coverage,
        double floor,
        CodedNote counts)
    {
        CodedNote floorNote = CodedNote.Of(
            "probe.axis.review.coverage.floor",
            $"kapsam tabani tutmadi: {gradable}/{rollups.Count} vaka notlanabilir "
            + $"(%{Pct(coverage)} < %{Pct(floor)}) -- enstruman engeli, aday hakkinda bilgi vermez.",
            ("gradable", gradable),
            ("total", rollups.Count),
            ("percent", ProbeNoteCodes.Percent(coverage)),
            ("floorPercent", ProbeNoteCodes.Percent(floor)));
        return Make(
            RunbookOutcomeClass.ToolBlocked,
            null,
            CodedNote.Of(
                "probe.score.review.coverage",
                $"{gradable}/{rollups.Count} vaka notlanabilir @ {label}",
                ("gradable", gradable),
                ("total", rollups.Count),
                ("label", label)),
            floorNote.With("counts", counts, floorNote.Text + " " + counts.Text, null),
            rollups);
    }

    /// <summary>
    /// Reached when coverage passed but caught plus missed is zero. It separates a set with no
    /// defective cases at all from one whose defective cases were all ungradable.
    /// </summary>
    private static Result EmptyDenominatorResult(
        string label,
        IReadOnlyList<ReviewCaseRollup> rollups,
        CodedNote counts)
    {
        // Uses the Defective flag rather than the outcome, so defective cases graded Ungradable
        // still count here and lead to the blocked branch.
        int defective = rollups.Count(r => r.Defective);
        if (defective == 0)
        {
            // No defects means recall has no denominator. This is returned as Measured with a null
            // recall, not as an instrument block.
            CodedNote undefinedNote = CodedNote.Of(
                "probe.axis.review.undefined",
                "olcut bu kume icin TANIMSIZ: kumede kusurlu vaka YOK, dolayisiyla recall'un paydasi tanimsizdir -- enstruman engeli DEGIL, kosum duzgun kosmustur. Kume aday hakkinda bilgi TASIMAZ (olculecek sey yoktu).");
            return Make(
                RunbookOutcomeClass.Measured,
                null,
                CodedNote.Of("probe.score.review.undefined", "kusurlu vaka yok @ " + label, ("label", label)),
                undefinedNote.With("counts", counts, undefinedNote.Text + " " + counts.Text, null),
                rollups);
        }

        CodedNote blockedNote = CodedNote.Of(
            "probe.axis.review.blocked",
            $"kusurlu vakalarin HICBIRI notlanamadi ({defective} kusurlu vaka vardi) -- "
            + "recall paydasi bos, oran hesaplanmaz; enstruman engeli.",
            ("defective", defective));
        return Make(
            RunbookOutcomeClass.ToolBlocked,
            null,
            CodedNote.Of("probe.score.review.blocked", "0 notlanabilir kusurlu vaka @ " + label, ("label", label)),
            blockedNote.With("counts", counts, blockedNote.Text + " " + counts.Text, null),
            rollups);
    }

    /// <summary>
    /// The default branch covers Measured and any other band value, and its note shows the
    /// RedBelow-to-OpenMin range.
    /// </summary>
    private static CodedNote BandNote(
        RunbookOutcomeClass band,
        int caught,
        int defectDenominator,
        double recall,
        double percent,
        ReviewCertification certification)
    {
        switch (band)
        {
            case RunbookOutcomeClass.Passed:
                return CodedNote.Of(
                    "probe.axis.review.passed",
                    $"D esigi KARSILANDI: recall {caught}/{defectDenominator} (%{Pct(recall)} >= %{Pct(certification.OpenMin)})",
                    ("caught", caught),
                    ("defects", defectDenominator),
                    ("percent", percent),
                    ("openMinPercent", ProbeNoteCodes.Percent(certification.OpenMin)));
            case RunbookOutcomeClass.AxisRed:
                return CodedNote.Of(
                    "probe.axis.review.red",
                    $"D esigi KARSILANMADI: recall {caught}/{defectDenominator} (%{Pct(recall)} < %{Pct(certification.RedBelow)})",
                    ("caught", caught),
                    ("defects", defectDenominator),
                    ("percent", percent),
                    ("redBelowPercent", ProbeNoteCodes.Percent(certification.RedBelow)));
            default:
                return CodedNote.Of(
                    "probe.axis.review.conditional",
                    $"KOSULLU band: recall {caught}/{defectDenominator} (%{Pct(recall)}); %{Pct(certification.RedBelow)}-{Pct(certification.OpenMin)} araliginin sonuc siniflarinda karsiligi YOK -- insan notlar",
                    ("caught", caught),
                    ("defects", defectDenominator),
                    ("percent", percent),
                    ("redBelowPercent", ProbeNoteCodes.Percent(certification.RedBelow)),
                    ("openMinPercent", ProbeNoteCodes.Percent(certification.OpenMin)));
        }
    }

    /// <summary>
    /// Tallies each of the five outcomes separately. A rollup with any other outcome value appears
    /// in no count.
    /// </summary>
    internal static CodedNote Counts(IReadOnlyList<ReviewCaseRollup> rollups)
    {
        int caught = rollups.Count(r => r.Outcome == ReviewCaseOutcome.Caught);
        int missed = rollups.Count(r => r.Outcome == ReviewCaseOutcome.Missed);
        int cleanOk = rollups.Count(r => r.Outcome == ReviewCaseOutcome.CleanOk);
        int falseAlarm = rollups.Count(r => r.Outcome == ReviewCaseOutcome.FalseAlarm);
        int ungradable = rollups.Count(r => r.Outcome == ReviewCaseOutcome.Ungradable);
        return CodedNote.Of(
            "probe.axis.review.counts",
            $"vaka: {caught} yakalandi / {missed} kacirildi / {cleanOk} temiz-dogru / {falseAlarm} yanlis alarm / {ungradable} notlanamaz",
            ("caught", caught),
            ("missed", missed),
            ("cleanOk", cleanOk),
            ("falseAlarm", falseAlarm),
            ("ungradable", ungradable));
    }

    /// <summary>
    /// Example: 0.8567 gives "85.7" and 1.0 gives "100", because "0.#" drops a trailing zero
    /// decimal. Invariant culture keeps the dot separator regardless of locale.
    /// </summary>
    internal static string Pct(double ratio)
        => (ratio * 100d).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Recall is null whenever no rate was computed: an empty list, a coverage block or an empty
    /// denominator.
    /// </summary>
    public readonly record struct Result(
        RunbookOutcomeClass Outcome,
        double? Recall,
        string ScoreText,
        string Detail,
        IReadOnlyList<ReviewCaseRollup> Cases)
    {
        public CodedNote? ScoreNote { get; init; }

        public CodedNote? DetailNote { get; init; }
    }
}
