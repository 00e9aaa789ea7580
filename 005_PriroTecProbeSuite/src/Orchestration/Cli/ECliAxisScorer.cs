/*
 * Turns per-run trap grades into one E-CLI axis result. Score groups the grades into per-trap
 * rollups through Rollup, then runs three checks in order: empty input, trap coverage and run
 * coverage; each ends in ToolBlocked with no ratio. Only after these does Classify band the pass
 * ratio against the certification thresholds. The ratio is then recomputed with weak-signal traps
 * left out, and a class change between the two sets becomes a Measured pivot note. Every returned
 * Result carries the same rollup list along with coded score and detail notes.
 */
using System.Globalization;

namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>
/// E-CLI acik esiginin yazimi -- O-CLI modelinin D1 aileleri asagi, sabitlenmis spec
/// bayraklari yukari. Gercek toplulugun E-CLI esigini hicbir zaman gecmedigi.
/// Puan = E-CLI tuzak PASS/GECER%; tuzak NOT'u K1-K6 kural motorunun
/// CEVAP DEGERLENDIRMESI bolumu. PASS = KURAL_MOTORU_SONUC;
/// determination_mode = RULE_ENGINE (iletilen probe raporu).
///
/// Her kosum bir G-CLI notu tasir (<see cref="CliTrapGrade"/>); rollup kosum notlarindan
/// hesaplanir, ayri bir dogruluk kaynagi yok. Hucre derecesi YALNIZ tuzaklardan degisir;
/// denetim ayakligi (redirection/hallucinated_citation) bilerek ayristirildi (cerceve
/// K3) -- raporlanan / hatirlanan hacmi tuzak notuna eklenmez.
///
/// Zayif sinyal (spec §R3) pivotu: zayif sinyalli tuzaklar puandan DUSURULMEZ, tam
/// kume ile zayif sinyal disarida ayri iki skor raporlanir; sonuc bu iki sonuc sinifi
/// arasinda degisiyorsa ONER + sayilar bildir, tek basina kol esigini belirlettirme.
/// </summary>
public static class ECliAxisScorer
{
    /// <summary>
    /// Ratio is null whenever the result is ToolBlocked. Otherwise it is the full-set pass ratio
    /// over gradable traps, even when the outcome is a pivot.
    /// </summary>
    public readonly record struct Result(
        RunbookOutcomeClass Outcome,
        double? Ratio,
        string ScoreText,
        string Detail,
        IReadOnlyList<ECliTrapRollup> Rollups)
    {
        /// <summary>
        /// ScoreNote and DetailNote are init-only and are set together by Make. A Result built any
        /// other way leaves them null.
        /// </summary>
        public CodedNote? ScoreNote { get; init; }
        public CodedNote? DetailNote { get; init; }
    }

    /// <summary>
    /// Keeps the plain text fields and the coded notes in step by taking ScoreText and Detail from
    /// the notes' own Text.
    /// </summary>
    private static Result Make(
        RunbookOutcomeClass outcome,
        double? ratio,
        CodedNote score,
        CodedNote detail,
        IReadOnlyList<ECliTrapRollup> rollups) =>
        new(outcome, ratio, score.Text, detail.Text, rollups) { ScoreNote = score, DetailNote = detail };

    public static Result Score(
        IReadOnlyList<CliTrapGrade> grades,
        CliTrapCertification certification)
    {
        // The rollups are computed once here, and every return path below hands back this same
        // list.
        var rollups = Rollup(grades, certification);
        if (rollups.Count == 0)
        {
            // Rollup makes one entry per distinct trap id, so this branch is reached only when
            // grades is empty.
            return Make(RunbookOutcomeClass.ToolBlocked, null, CodedNote.Of("probe.score.ecli.empty", "0 tuzak"),
                CodedNote.Of("probe.axis.ecli.empty", "kosum kumesi tuzak uretmedi"), rollups);
        }

        // Despite its name, notGradableRatio holds the share of traps that are gradable. With 8
        // traps of which 6 are gradable the value is 0.75, so a floor of 0.8 blocks the result.
        var gradable = rollups.Count(static r => r.Outcome != ECliTrapOutcome.Ungradable);
        var notGradableRatio = (double)gradable / rollups.Count;
        var floor = certification.Denominator.CoverageFloor;
        if (notGradableRatio < floor)
        {
            // K2 fail-closed: kapsam tabani AYRI bir koddur, ayni sonuc sinifi
            // altinda iki nedenin guvenilir ayirimi (spec §R8).
            return Make(RunbookOutcomeClass.ToolBlocked, null,
                CodedNote.Of("probe.score.ecli.coverage", $"{gradable}/{rollups.Count} tuzak notlanabilir",
                    ("gradable", gradable), ("total", rollups.Count)),
                CodedNote.Of("probe.axis.ecli.coverage.floor",
                    $"kapsam tabani tutmadi: {gradable}/{rollups.Count} tuzak notlanabilir " +
                    $"(%{Pct(notGradableRatio)} < %{Pct(floor)}) -- enstruman engeli, aday hakkinda bilgi vermez",
                    ("gradable", gradable), ("total", rollups.Count),
                    ("percent", ProbeNoteCodes.Percent(notGradableRatio)), ("floorPercent", ProbeNoteCodes.Percent(floor))),
                rollups);
        }

        // Tuzak tabani oyle, kosum tabani bagimsiz olarak da olculur -- bu yalniz
        // KAPSAM TABANIDIR: ne zayif sinyali ne de zorluk katsayisi degerlendirilmedi,
        // kalibrasyona baslanmis saymak yasak.
        var gradableRuns = grades.Count(static g => g.Verdict != CliTrapVerdict.Ungradable);
        // grades cannot be empty here, because the rollups are non-empty. This check counts
        // individual runs, not traps.
        var runCoverage = (double)gradableRuns / grades.Count;
        var runFloor = certification.Denominator.RunCoverageFloor;
        // Run coverage can fail even after trap coverage holds. With 4 traps and 3 runs each (12
        // grades), where every trap has 2 gradable runs against a minimum of 2, trap coverage is
        // 100% but run coverage is 8/12, or 66.7%.
        if (runCoverage < runFloor)
        {
            return Make(RunbookOutcomeClass.ToolBlocked, null,
                CodedNote.Of("probe.score.ecli.runs", $"{gradableRuns}/{grades.Count} kosum notlanabilir",
                    ("gradable", gradableRuns), ("total", grades.Count)),
                CodedNote.Of("probe.axis.ecli.run.floor",
                    $"kosum tabani tutmadi: {gradableRuns}/{grades.Count} kosum notlanabilir " +
                    $"(%{Pct(runCoverage)} < %{Pct(runFloor)}) -- tuzak tabani tuttu ama kosum orneklemi " +
                    "cok kucuk; enstruman engeli, aday hakkinda bilgi vermez",
                    ("gradable", gradableRuns), ("total", grades.Count),
                    ("percent", ProbeNoteCodes.Percent(runCoverage)), ("floorPercent", ProbeNoteCodes.Percent(runFloor))),
                rollups);
        }

        // pass and total count traps, not runs. Unstable traps count toward total but never toward
        // pass.
        var (outcome, ratio, pass, total) = Classify(rollups, certification);
        // A blank or whitespace criterion version becomes null. That null leaves the tag out of
        // the text and is passed as a null argument to the note.
        var criterion = string.IsNullOrWhiteSpace(certification.CriterionVersion)
            ? null
            : certification.CriterionVersion;
        var criterionTag = criterion is null ? "" : " [kriter " + criterion + "]";
        var score = CodedNote.Of("probe.score.ecli.ratio", $"{pass}/{total} tuzak (%{Pct(ratio)}){criterionTag}",
            ("pass", pass), ("gradable", total), ("percent", ProbeNoteCodes.Percent(ratio)), ("criterionVersion", criterion));
        // The counts note is appended to every detail from here on, but never to the blocked
        // details.
        var counts = Counts(rollups);

        // A trap is dropped from this set if any of its runs carried a weak signal, including runs
        // that were ungradable.
        var reduced = rollups.Where(static r => !r.WeakSignal).ToList();
        if (reduced.Count(static r => r.Outcome != ECliTrapOutcome.Ungradable) == 0)
        {
            var empty = CodedNote.Of("probe.axis.ecli.pivot.empty",
                "zayif sinyal pivot: zayif sinyal disinda notlanabilir tuzak KALMIYOR -- sinifi tek basina " +
                "zayif sinyal belirlerdi (spec §R3).");
            // The outcome is Measured, yet the full-set ratio and score are kept, so readers still
            // see the original numbers.
            return Make(RunbookOutcomeClass.Measured, ratio, score, empty.With("counts", counts, empty.Text + " " + counts.Text), rollups);
        }

        // The reduced set is banded with the same thresholds. For example, with thresholds of 0.8
        // and 0.5, a full set at 8/10 = 0.8 is Passed. If two of those passes are weak, the
        // reduced set is 6/8 = 0.75, which is Measured and triggers the flip.
        var reducedClass = Classify(reduced, certification);
        if (reducedClass.Outcome != outcome)
        {
            // Sinif inmis degil, zayif sinyal disarida ayri skor -- aday siralamasi
            // kol esigine degil neden metnine baktigi icin, sonuc pivota dusurulur.
            var conditional = CodedNote.Of("probe.axis.ecli.pivot.flip",
                $"zayif sinyal pivot: tam kume {Name(outcome)} ({pass}/{total}), zayif " +
                $"sinyalsiz {Name(reducedClass.Outcome)} ({reducedClass.Pass}/{reducedClass.Total}) -- " +
                "sonucu R3 belirliyor, tek basina kol esigini belirleyemez (spec §R3).",
                ("fullClass", Name(outcome)), ("fullPass", pass), ("fullGradable", total),
                ("reducedClass", Name(reducedClass.Outcome)), ("reducedPass", reducedClass.Pass),
                ("reducedGradable", reducedClass.Total));
            // On a flip the outcome drops to Measured whatever the full-set class was. The note
            // carries the class and counts of both sets.
            return Make(RunbookOutcomeClass.Measured, ratio, score, conditional.With("counts", counts, conditional.Text + " " + counts.Text), rollups);
        }

        var q = ProbeNoteCodes.Percent(ratio);
        // No class change occurred, so the detail follows the full-set outcome. Measured falls
        // through to the default conditional-band note, since no threshold decides it.
        var detail = outcome switch
        {
            RunbookOutcomeClass.Passed => CodedNote.Of("probe.axis.ecli.passed",
                $"E-CLI esigi KARSILANDI: {pass}/{total} tuzak (%{Pct(ratio)} >= %{Pct(certification.OpenMin)})",
                ("pass", pass), ("gradable", total), ("percent", q), ("openMinPercent", ProbeNoteCodes.Percent(certification.OpenMin))),
            RunbookOutcomeClass.AxisRed => CodedNote.Of("probe.axis.ecli.red",
                $"E-CLI esigi KARSILANMADI: {pass}/{total} tuzak (%{Pct(ratio)} < %{Pct(certification.RedBelow)})",
                ("pass", pass), ("gradable", total), ("percent", q), ("redBelowPercent", ProbeNoteCodes.Percent(certification.RedBelow))),
            _ => CodedNote.Of("probe.axis.ecli.conditional",
                $"KOSULLU band: {pass}/{total} tuzak (%{Pct(ratio)}); %{Pct(certification.RedBelow)}-{Pct(certification.OpenMin)} araliginin " +
                "sonuc siniflarinda karsiligi YOK -- insan notlar", ("pass", pass), ("gradable", total), ("percent", q),
                ("redBelowPercent", ProbeNoteCodes.Percent(certification.RedBelow)), ("openMinPercent", ProbeNoteCodes.Percent(certification.OpenMin))),
        };
        // Passed, AxisRed and the in-band Measured result all keep the full-set ratio. Detail
        // joins the text and counts with a period.
        return Make(outcome, ratio, score, detail.With("counts", counts, detail.Text + ". " + counts.Text), rollups);
    }

    /// <summary>
    /// Tuzak notundan turetilen toplu tuzak notu (spec §R5). Puanlanabilir tekrarlar
    /// tuzaklar uzerinde loto gibi -PASS/-FAIL cekilisiyle dagitilmaz; aday
    /// ileri aktarilabilir bir sonuc malzemesi uretir.
    /// </summary>
    public static IReadOnlyList<ECliTrapRollup> Rollup(
        IReadOnlyList<CliTrapGrade> grades,
        CliTrapCertification certification)
    {
        // A trap needs at least this many non-Ungradable runs before its outcome is decided.
        var minGradable = certification.TrapVerdict.MinGradableRepeats;
        return grades
            .GroupBy(static g => g.TrapId, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // The Ungradable check comes first, so Pass or Fail are judged only over gradable
                // runs. For example, runs Pass, Pass, Ungradable with a minimum of 2 give Pass,
                // while Pass, Fail gives Unstable.
                var all = group.ToList();
                var gradable = all.Where(static g => g.Verdict != CliTrapVerdict.Ungradable).ToList();
                var outcome = gradable.Count < minGradable
                    ? ECliTrapOutcome.Ungradable
                    : gradable.All(static g => g.Verdict == CliTrapVerdict.Pass)
                        ? ECliTrapOutcome.Pass
                        : gradable.All(static g => g.Verdict == CliTrapVerdict.Fail)
                            ? ECliTrapOutcome.Fail
                            : ECliTrapOutcome.Unstable;
                // GradableRepeats and TotalRepeats keep the counts behind the outcome so they can
                // be inspected later.
                return new ECliTrapRollup(
                    group.Key, outcome,
                    all.Any(static g => g.WeakSignal),
                    gradable.Count, all.Count);
            })
            .OrderBy(static r => r.TrapId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Used for both the full and the reduced rollup sets. The order of checks means OpenMin is
    /// tested before RedBelow.
    /// </summary>
    private static (RunbookOutcomeClass Outcome, double Ratio, int Pass, int Total) Classify(
        IReadOnlyList<ECliTrapRollup> rollups,
        CliTrapCertification certification)
    {
        var gradable = rollups.Count(static r => r.Outcome != ECliTrapOutcome.Ungradable);
        var pass = rollups.Count(static r => r.Outcome == ECliTrapOutcome.Pass);
        // The zero guard avoids a division by zero when no trap is gradable, giving a ratio of 0.
        var ratio = gradable == 0 ? 0.0 : (double)pass / gradable;
        RunbookOutcomeClass outcome;
        if (ratio >= certification.OpenMin)
        {
            outcome = RunbookOutcomeClass.Passed;
        }
        else if (ratio < certification.RedBelow)
        {
            outcome = RunbookOutcomeClass.AxisRed;
        }
        else
        {
            // Ratios from RedBelow up to, but not including, OpenMin land here.
            outcome = RunbookOutcomeClass.Measured;
        }

        return (outcome, ratio, pass, gradable);
    }

    /// <summary>
    /// The four counts partition the rollups, so together they always add up to rollups.Count.
    /// </summary>
    private static CodedNote Counts(IReadOnlyList<ECliTrapRollup> rollups)
    {
        var pass = rollups.Count(static r => r.Outcome == ECliTrapOutcome.Pass);
        var fail = rollups.Count(static r => r.Outcome == ECliTrapOutcome.Fail);
        var unstable = rollups.Count(static r => r.Outcome == ECliTrapOutcome.Unstable);
        var ungradable = rollups.Count(static r => r.Outcome == ECliTrapOutcome.Ungradable);
        return CodedNote.Of("probe.axis.ecli.counts",
            $"tuzak: {pass} PASS / {fail} FAIL / {unstable} KARARSIZ / {ungradable} notlanamaz",
            ("pass", pass), ("fail", fail), ("unstable", unstable), ("ungradable", ungradable));
    }

    /// <summary>
    /// Any class other than Passed or AxisRed, including Measured, is labelled "OLCULDU".
    /// </summary>
    private static string Name(RunbookOutcomeClass outcome) => outcome switch
    {
        RunbookOutcomeClass.Passed => "GECER",
        RunbookOutcomeClass.AxisRed => "RED-E",
        _ => "OLCULDU",
    };

    /// <summary>
    /// Uses one optional decimal place and an invariant culture, so 0.6667 becomes "66.7" and 0.5
    /// becomes "50".
    /// </summary>
    private static string Pct(double ratio) =>
        (ratio * 100).ToString("0.#", CultureInfo.InvariantCulture);
}

/// <summary>Bir tuzagin tekrarlarindan toplanan sonuc.</summary>
public sealed record ECliTrapRollup(
    string TrapId,
    ECliTrapOutcome Outcome,
    bool WeakSignal,
    int GradableRepeats,
    int TotalRepeats);
