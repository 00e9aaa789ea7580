/*
 * Scores the C code axis by first folding per-run outcomes into per-task rollups through Rollup,
 * then checking two coverage floors in order: the share of gradable tasks, then the share of
 * gradable runs. Only when both floors hold does Classify compare the pass ratio with OpenMin and
 * RedBelow. Every result goes through Make, so the plain text fields and the coded notes always
 * carry the same wording. Counts and FailureClasses add task tallies and a dominant-failure
 * summary to the detail. The class is static and keeps no state between calls.
 */
using System.Globalization;
using PriroTec.LmStudio.Diagnostics;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>
/// C kod ekseninin geçidi: koşum sonuçlarını görev hükümlerine toplar, görev ve koşum kapsam
/// tabanlarını denetler ve geçen görev oranını sertifikanın eşikleriyle sınıflar.
/// </summary>
/// <remarks>
/// <para>HÜKÜM = geçen görevlerin notlanabilir görevlere oranı. Bölme paydası notlanabilir görev
/// sayısıdır (Ungradable HARİÇ):</para>
/// <list type="bullet">
///   <item><description><c>≥ OpenMin</c> → Passed; <c>&lt; RedBelow</c> → AxisRed; aradaki aralık
///   Conditional'dır ve insan notlar.</description></item>
///   <item><description>Görev üretmeyen koşum kümesi ya da tutmayan görev/koşum kapsam tabanı →
///   ToolBlocked; oran verilmez, aday hakkında okuma çıkmaz.</description></item>
/// </list>
/// </remarks>
public static class CodeGateAxisScorer
{
    /// <summary>
    /// Carries the axis verdict. Ratio is null on every ToolBlocked path, but Rollups is still
    /// returned there so callers can show per-task rows.
    /// </summary>
    public readonly record struct Result(
        RunbookOutcomeClass Outcome, double? Ratio, string ScoreText, string Detail,
        IReadOnlyList<CodeTaskRollup> Rollups)
    {
        public RunbookOutcomeClass Outcome { get; init; } = Outcome;
        public double? Ratio { get; init; } = Ratio;
        public string ScoreText { get; init; } = ScoreText;
        public string Detail { get; init; } = Detail;
        public IReadOnlyList<CodeTaskRollup> Rollups { get; init; } = Rollups;

        /// <summary>Eksen notunun ve ayrıntının koda bağlı biçimi.</summary>
        public CodedNote? ScoreNote { get; init; }
        /// <summary>
        /// Make sets ScoreNote and DetailNote together, so Detail always equals DetailNote.Text
        /// when a result comes from this class.
        /// </summary>
        public CodedNote? DetailNote { get; init; }
    }

    /// <summary>Kodlu not ve ayrıntıdan sonucu kurar; metinler notların metnidir.</summary>
    private static Result Make(RunbookOutcomeClass outcome, double? ratio, CodedNote score, CodedNote detail,
        IReadOnlyList<CodeTaskRollup> rollups)
        => new(outcome, ratio, score.Text, detail.Text, rollups)
        { ScoreNote = score, DetailNote = detail };

    /// <summary>
    /// The gates run in a fixed order. The empty check must come first because the coverage ratio
    /// below divides by the rollup count.
    /// </summary>
    public static Result Score(IReadOnlyList<CodeRunOutcome> runs, CodeTaskCertification certification)
    {
        var rollups = Rollup(runs, certification);
        // Grouping never yields an empty group, so zero rollups happens only when runs itself is
        // empty.
        if (rollups.Count == 0)
        {
            return Make(RunbookOutcomeClass.ToolBlocked, null,
                CodedNote.Of("probe.score.code.empty", "0 gorev"),
                CodedNote.Of("probe.axis.code.empty", "kosum kumesi gorev uretmedi"), rollups);
        }

        // Tasks count as gradable here when their rollup outcome is anything but Ungradable.
        // Example: with 10 tasks, 7 gradable and a floor of 0.8, 0.7 < 0.8 gives ToolBlocked.
        var gradable = rollups.Count(r => r.Outcome != CodeTaskOutcome.Ungradable);
        var coverageRatio = (double)gradable / rollups.Count;
        var coverageFloor = certification.Denominator.CoverageFloor;
        if (coverageRatio < coverageFloor)
        {
            return Make(RunbookOutcomeClass.ToolBlocked, null,
                CodedNote.Of("probe.score.code.coverage", $"{gradable}/{rollups.Count} gorev notlanabilir",
                    ("gradable", gradable), ("total", rollups.Count)),
                CodedNote.Of("probe.axis.code.coverage.floor",
                    $"kapsam tabani tutmadi: {gradable}/{rollups.Count} gorev notlanabilir " +
                    $"(%{Pct(coverageRatio)} < %{Pct(coverageFloor)}) -- enstruman engeli, aday hakkinda bilgi vermez",
                    ("gradable", gradable), ("total", rollups.Count),
                    ("percent", ProbeNoteCodes.Percent(coverageRatio)), ("floorPercent", ProbeNoteCodes.Percent(coverageFloor))),
                rollups);
        }

        // Koşum tabanı: görev tabanı tuttuktan sonra notlanabilir koşumların oranı ayrıca denetlenir.
        var gradableRuns = runs.Count(r => r.Verdict != CodeRunVerdict.Ungradable);
        // A task can clear MinGradableRepeats while many of its runs are ungradable, which is why
        // runs are checked on their own. Example: 5 runs with 3 gradable gives 0.6, which fails a
        // 0.75 floor even though the task floor held.
        var runCoverage = runs.Count == 0 ? 0.0 : (double)gradableRuns / runs.Count;
        var runCoverageFloor = certification.Denominator.RunCoverageFloor;
        if (runCoverage < runCoverageFloor)
        {
            return Make(RunbookOutcomeClass.ToolBlocked, null,
                CodedNote.Of("probe.score.code.runs", $"{gradableRuns}/{runs.Count} kosum notlanabilir",
                    ("gradable", gradableRuns), ("total", runs.Count)),
                CodedNote.Of("probe.axis.code.run.floor",
                    $"kosum tabani tutmadi: {gradableRuns}/{runs.Count} kosum notlanabilir " +
                    $"(%{Pct(runCoverage)} < %{Pct(runCoverageFloor)}) -- gorev tabani tuttu ama kosum orneklemi " +
                    "cok kucuk; enstruman engeli, aday hakkinda bilgi vermez",
                    ("gradable", gradableRuns), ("total", runs.Count),
                    ("percent", ProbeNoteCodes.Percent(runCoverage)), ("floorPercent", ProbeNoteCodes.Percent(runCoverageFloor))),
                rollups);
        }

        // Classify recounts gradable tasks itself and returns the numbers used in the note
        // parameters below.
        var (outcome, ratio, passCount, gradableCount) = Classify(rollups, certification);
        // Eşik kararının sayıları nota parametre olarak da yazılır.
        var ratioPercent = ProbeNoteCodes.Percent(ratio);
        CodedNote scoreNote, countsNote, failures;
        switch (outcome)
        {
            case RunbookOutcomeClass.Passed:
                scoreNote = CodedNote.Of("probe.axis.code.passed",
                    $"C-CLI esigi KARSILANDI: {passCount}/{gradableCount} gorev (%{Pct(ratio)} >= %{Pct(certification.OpenMin)})",
                    ("pass", passCount), ("gradable", gradableCount), ("percent", ratioPercent),
                    ("openMinPercent", ProbeNoteCodes.Percent(certification.OpenMin)));
                break;
            case RunbookOutcomeClass.AxisRed:
                scoreNote = CodedNote.Of("probe.axis.code.red",
                    $"C-CLI esigi KARSILANMADI: {passCount}/{gradableCount} gorev (%{Pct(ratio)} < %{Pct(certification.RedBelow)})",
                    ("pass", passCount), ("gradable", gradableCount), ("percent", ratioPercent),
                    ("redBelowPercent", ProbeNoteCodes.Percent(certification.RedBelow)));
                break;
            // Reached only for Conditional, the band from RedBelow inclusive up to OpenMin
            // exclusive, which is left for a human to grade.
            default:
                scoreNote = CodedNote.Of("probe.axis.code.conditional",
                    $"KOSULLU band: {passCount}/{gradableCount} gorev (%{Pct(ratio)}); %{Pct(certification.RedBelow)}-" +
                    $"{Pct(certification.OpenMin)} araliginin sonuc siniflarinda karsiligi YOK -- insan notlar",
                    ("pass", passCount), ("gradable", gradableCount), ("percent", ratioPercent),
                    ("redBelowPercent", ProbeNoteCodes.Percent(certification.RedBelow)),
                    ("openMinPercent", ProbeNoteCodes.Percent(certification.OpenMin)));
                break;
        }
        countsNote = Counts(rollups);
        failures = FailureClasses(rollups);
        // The short score text holds only the ratio. The detail joins the threshold sentence, the
        // task tallies and the failure classes, and keeps each part as a composed sub-note.
        return Make(outcome, ratio, CodedNote.Of("probe.score.code.ratio", $"{passCount}/{gradableCount} gorev (%{Pct(ratio)})",
                ("pass", passCount), ("gradable", gradableCount), ("percent", ratioPercent)),
            CodedNote.Compose($"{scoreNote.Text}. {countsNote.Text}. {failures.Text}",
                scoreNote, ("counts", countsNote), ("failures", failures)),
            rollups);
    }

    /// <summary>Koşum hükümlerini görev hükümlerine toplar (yan etkisiz):
    /// <list type="bullet">
    ///   <item><description>Görevin notlanabilir koşumu <c>MinGradableRepeats</c>'ten azsa → Ungradable.</description></item>
    ///   <item><description>Tüm notlanabilir koşumlar Pass → Pass; tümü Fail → Fail; karışıksa → Unstable.</description></item>
    ///   <item><description>Baskın başarısızlık sınıfı, None dışındaki en sık sınıftır; eşitlikte küçük
    ///   değerli sınıf seçilir.</description></item>
    /// </list>
    /// Hem <see cref="Score"/> hem özet satırları aynı girdiden beslenir.</summary>
    public static IReadOnlyList<CodeTaskRollup> Rollup(IReadOnlyList<CodeRunOutcome> runs, CodeTaskCertification certification)
    {
        // A task needs at least this many gradable runs before its pass/fail outcome counts.
        var minGradable = certification.TaskVerdict.MinGradableRepeats;
        // Task ids are grouped and sorted ignoring case, so "T1" and "t1" form one task. The group
        // key keeps the spelling of the first run seen.
        return runs
            .GroupBy(r => r.TaskId, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var members = group.ToList();
                var gradableMembers = members.Where(r => r.Verdict != CodeRunVerdict.Ungradable).ToList();
                // Example: with minGradable 3 and runs Pass, Pass, Fail, Ungradable, there are 3
                // gradable members of mixed verdicts, giving Unstable. All returns true on an
                // empty list, so zero gradable members only yields Pass when MinGradableRepeats is
                // 0 or less.
                var outcome = gradableMembers.Count < minGradable
                    ? CodeTaskOutcome.Ungradable
                    : gradableMembers.All(r => r.Verdict == CodeRunVerdict.Pass)
                        ? CodeTaskOutcome.Pass
                        : gradableMembers.All(r => r.Verdict == CodeRunVerdict.Fail)
                            ? CodeTaskOutcome.Fail
                            : CodeTaskOutcome.Unstable;
                // Only gradable runs are counted, and runs with class None are skipped. Example:
                // two classes each seen twice tie on count, and the one with the lower numeric
                // enum value wins. The result is null when no gradable run carries a class.
                var dominant = gradableMembers
                    .Where(r => r.FailureClass != CodeFailureClass.None)
                    .GroupBy(r => r.FailureClass)
                    .OrderByDescending(g => g.Count()).ThenBy(g => (int)g.Key)
                    .Select(g => (CodeFailureClass?)g.Key)
                    .FirstOrDefault();
                // Yalnız ayrıntı için: başarısız kabul durumları sonuca karışmaz.
                var failedCases = gradableMembers
                    .SelectMany(r => r.FailedAcceptanceCases ?? [])
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(name => name, StringComparer.Ordinal)
                    .ToList();
                // The rollup keeps the gradable and total run counts, so readers can see how many
                // repeats backed the outcome.
                return new CodeTaskRollup(group.Key, outcome, dominant, gradableMembers.Count,
                    members.Count, failedCases);
            })
            .OrderBy(r => r.TaskId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Unstable tasks count in the denominator but never as passes, so flakiness lowers the ratio.
    /// Example: 6 Pass out of 8 gradable gives 0.75. With OpenMin 0.8 and RedBelow 0.5 that falls
    /// in Conditional. OpenMin is tested first, so a ratio meeting it is Passed whatever RedBelow
    /// is.
    /// </summary>
    private static (RunbookOutcomeClass Outcome, double Ratio, int PassCount, int GradableCount) Classify(
        IReadOnlyList<CodeTaskRollup> rollups, CodeTaskCertification certification)
    {
        var gradable = rollups.Count(r => r.Outcome != CodeTaskOutcome.Ungradable);
        var pass = rollups.Count(r => r.Outcome == CodeTaskOutcome.Pass);
        // Guards against zero gradable tasks, which can still reach here when the coverage floor
        // is 0. The ratio then becomes 0.0 instead of NaN.
        var ratio = gradable == 0 ? 0.0 : (double)pass / gradable;
        var outcome = ratio >= certification.OpenMin ? RunbookOutcomeClass.Passed
            : ratio < certification.RedBelow ? RunbookOutcomeClass.AxisRed
            : RunbookOutcomeClass.Conditional;
        return (outcome, ratio, pass, gradable);
    }

    /// <summary>
    /// Tallies each task outcome separately for the detail line. Ungradable tasks appear here even
    /// though they are left out of the ratio.
    /// </summary>
    private static CodedNote Counts(IReadOnlyList<CodeTaskRollup> rollups)
    {
        var pass = rollups.Count(r => r.Outcome == CodeTaskOutcome.Pass);
        var fail = rollups.Count(r => r.Outcome == CodeTaskOutcome.Fail);
        var unstable = rollups.Count(r => r.Outcome == CodeTaskOutcome.Unstable);
        var ungradable = rollups.Count(r => r.Outcome == CodeTaskOutcome.Ungradable);
        return CodedNote.Of("probe.axis.code.counts", $"gorev: {pass} PASS / {fail} FAIL / {unstable} KARARSIZ / {ungradable} notlanamaz",
            ("pass", pass), ("fail", fail), ("unstable", unstable), ("ungradable", ungradable));
    }

    /// <summary>
    /// Counts tasks, not runs, per dominant failure class. Entries are ordered by numeric enum
    /// value and formatted with the enum name as "Name=count". Tasks with no dominant class are
    /// ignored.
    /// </summary>
    private static CodedNote FailureClasses(IReadOnlyList<CodeTaskRollup> rollups)
    {
        var classes = rollups.Where(r => r.DominantFailure is not null)
            .GroupBy(r => r.DominantFailure!.Value).OrderBy(g => (int)g.Key)
            .Select(g => $"{g.Key}={g.Count()}").ToArray();
        // A separate note code marks the case where no task has a dominant class, so consumers
        // need not parse an empty list.
        return classes.Length == 0
            ? CodedNote.Of("probe.axis.code.failures.none", "basarisizlik sinifi yok")
            : CodedNote.Of("probe.axis.code.failures", "basarisizlik sinifi: " + string.Join(", ", classes),
                ("classes", classes));
    }

    /// <summary>
    /// Formats a ratio as a percentage with at most one decimal, using a dot whatever the machine
    /// locale. Examples: 0.8 becomes "80" and 0.7567 becomes "75.7".
    /// </summary>
    private static string Pct(double ratio) => (ratio * 100).ToString("0.#", CultureInfo.InvariantCulture);
}
