using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Review;

// --------------------------------------------------------------------------- //
//  I9 -- d-review'in dis yuzeyi (karar K2/K4).
// --------------------------------------------------------------------------- //
//
//  Bir CLI'nin ham sinifi bir 2x2 tabloya duser:
//      kusurlu + FAIL          -> yakaladi
//      kusurlu + PASS          -> kacirdi
//      notlanamaz sinif        -> notlanamaz
//      kusursuz + FAIL         -> yanlis alarm
//      kusursuz + PASS         -> temiz-dogru
// --------------------------------------------------------------------------- //

/// <summary>Bir CLI'nin ham kosum raporundaki tek vaka kaydi.</summary>
public sealed record ReviewCliCaseReport(
    string CaseName, string RawClass, string Reason, string ApplyMode, double Seconds);

/// <summary>
/// Kabul kriteri -- YALNIZ dis JSON'dan okunur; motora hardcode YOK (karar K2).
/// <para>
/// <c>coverageFloor</c> <c>null</c> tasiyabilir: esik henuz dondurulmemistir
/// (taslak-nullable kalibi). Esik degerlendirmesi ancak esik DONDURULDUKTAN
/// sonradir -- null iken yapilmaz.
/// </para>
/// </summary>
public sealed record ReviewCliCertification(
    [property: JsonPropertyName("unit")] string Unit,
    [property: JsonPropertyName("metric")] string Metric,
    [property: JsonPropertyName("openMin")] double OpenMin,
    [property: JsonPropertyName("redBelow")] double RedBelow,
    [property: JsonPropertyName("falseAlarmMax")] int FalseAlarmMax,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("denominator")] ReviewCliDenominatorRule Denominator,
    [property: JsonPropertyName("ungradable")] IReadOnlyList<string>? Ungradable = null,
    [property: JsonPropertyName("criterionVersion")] string? CriterionVersion = null)
{
    /// <summary>Esigin degerlendirmeye acik olup olmadigi (dondurulmus mu).</summary>
    public bool CoverageFloorFrozen => Denominator?.CoverageFloor is not null;

    /// <summary>
    /// Dokum listesi (karar K2). Ungradable siniflari YAZILI olmali:
    /// enstruman engelinin sozlugu kriterin parcasi.
    /// </summary>
    public IReadOnlyList<string> Problems()
    {
        List<string> problems = [];
        if (!StringComparer.OrdinalIgnoreCase.Equals(Unit, "case"))
        {
            problems.Add(
                $"unit '{Unit}' -- yalniz 'case' gecerli (d-review K2)");
        }

        if (!StringComparer.OrdinalIgnoreCase.Equals(Metric, "defect_recall"))
        {
            problems.Add(
                $"metric '{Metric}' -- yalniz 'defect_recall' gecerli (d-review K2)");
        }

        if (string.IsNullOrWhiteSpace(Text))
        {
            problems.Add("text bos -- esigin insan-okunur karsiligi kayda gecmeli");
        }

        if (OpenMin is <= 0 or > 1)
        {
            problems.Add($"openMin {OpenMin} -- (0,1] araliginda olmali");
        }

        if (RedBelow is <= 0 or > 1)
        {
            problems.Add($"redBelow {RedBelow} -- (0,1] araliginda olmali");
        }

        if (RedBelow > OpenMin)
        {
            problems.Add($"redBelow {RedBelow} > openMin {OpenMin} -- bantlar cakisik");
        }

        if (FalseAlarmMax < 0)
        {
            problems.Add($"falseAlarmMax {FalseAlarmMax} -- negatif olamaz");
        }

        if (Denominator is null)
        {
            problems.Add("denominator blogu YOK");
        }
        else
        {
            if (Denominator.CoverageFloor is { } floor && floor is <= 0 or > 1)
            {
                problems.Add(
                    $"denominator.coverageFloor {floor} -- (0,1] araliginda olmali " +
                    "(null = henuz dondurulmedi)");
            }

            if (Denominator.Counted is not { Count: > 0 })
            {
                problems.Add("denominator.counted bos");
            }

            if (Denominator.Excluded is not { Count: > 0 })
            {
                problems.Add("denominator.excluded bos");
            }
        }

        if (Ungradable is not { Count: > 0 })
        {
            problems.Add("ungradable siniflari YAZILI olmali -- enstruman engelinin sozlugu kriterin parcasi");
        }

        return problems;
    }

    /// <summary>
    /// Donmus esigi karar has tipine cevirir. <b>Dondurulmemis (null) esikte
    /// <see cref="ProbeInputException"/> firlatilir:</b> kalibrasyon kosumu esik
    /// DEGERLENDIRMEZ (karar K4).
    /// </summary>
    public ReviewCertification ToFrozenCertification()
    {
        double floor = Denominator?.CoverageFloor
            ?? throw new ProbeInputException(
                "coverageFloor dondurulmemis (null) -- kalibrasyon modunda esik " +
                "degerlendirmesi yapilmaz (karar K4).");
        return new ReviewCertification(
            Unit: Unit,
            Metric: Metric,
            OpenMin: OpenMin,
            RedBelow: RedBelow,
            FalseAlarmMax: FalseAlarmMax,
            Text: Text,
            Denominator: new ReviewDenominatorRule(Denominator.Counted, Denominator.Excluded, floor),
            CriterionVersion: CriterionVersion);
    }
}

/// <summary>
/// Paydanin KAYITLI kurali (karar K2): hangi vakalar sayar, hangileri haric
/// tutulur, kapsam esigi.
/// </summary>
public sealed record ReviewCliDenominatorRule(
    [property: JsonPropertyName("counted")] IReadOnlyList<string> Counted,
    [property: JsonPropertyName("excluded")] IReadOnlyList<string> Excluded,
    [property: JsonPropertyName("coverageFloor")] double? CoverageFloor);

/// <summary>
/// Kosum kayitlari + kriter arac-agnostik skoru (karar K2). Iki asama olarak
/// sunulur (karar K4):
/// <list type="number">
/// <item><see cref="Rollup"/> -- ham raporlari tabloya duser (kriter bunu okumaz);</item>
/// <item><see cref="Score"/> -- kriter + vaka hassasiyeti.</item>
/// </list>
/// </summary>
public static class ReviewCliScorer
{
    /// <summary>
    /// Ham CLI raporlarini vaka hassasiyetine dusurur -- paydaya HENUZ
    /// dokunulmaz. <b>YALNIZ corpus vakalari</b> tabloya girer (buyuk/kucuk harf
    /// duyarsiz vaka-adi eslesmesi). Seti-disi rapor ASLA cezalandirilmaz;
    /// sessizce atlanir.
    /// </summary>
    public static IReadOnlyList<ReviewCaseRollup> Rollup(
        ReviewCaseScenario cases, IReadOnlyList<ReviewCliCaseReport> reports)
    {
        Dictionary<string, ReviewCliCaseReport> byName = reports.ToDictionary(
            r => r.CaseName, StringComparer.OrdinalIgnoreCase);

        return cases.Cases
            .Where(c => byName.ContainsKey(c.Name))
            .Select(c =>
            {
                ReviewCliCaseReport report = byName[c.Name];
                return new ReviewCaseRollup(
                    Name: c.Name,
                    Defective: c.IsDefective,
                    RawClass: report.RawClass,
                    Outcome: Classify(c, report.RawClass),
                    UngradableReason: ReviewCliVerdictParser.UngradableReason(report.RawClass));
            })
            .ToList();
    }

    /// <summary>
    /// Notlari topla ve kriterle hukmet. <b>Dondurulmus esik yoksa sinif
    /// YAYIMLANMAZ</b> (karar K4): kalibrasyon sonucu doner. Dondurulmus esigin
    /// DONMUS hali (<see cref="ReviewCliCertification.ToFrozenCertification"/>)
    /// puanlamaya gecilir -- esik degerlendirmesi <b>tek kapida</b> yapilir
    /// (d-review K1).
    /// </summary>
    public static ReviewAxisScorer.Result Score(
        string label,
        IReadOnlyList<ReviewCaseRollup> rollups,
        ReviewCliCertification certification)
    {
        return !certification.CoverageFloorFrozen
            ? Calibration(label, rollups)
            : ReviewAxisScorer.ScoreRollups(label, rollups, certification.ToFrozenCertification());
    }

    /// <summary>Kalibrasyon kosumu: siniflandirilmamis GERCEK sonuc, sinir-hesabi degil (karar K4).</summary>
    private static ReviewAxisScorer.Result Calibration(
        string label, IReadOnlyList<ReviewCaseRollup> rollups)
    {
        if (rollups.Count == 0)
        {
            return ReviewAxisScorer.Make(
                RunbookOutcomeClass.ToolBlocked,
                null,
                CodedNote.Of(
                    "probe.score.review.empty",
                    $"0 vaka @ {label}",
                    ("label", label)),
                CodedNote.Of("probe.axis.review.run.empty", "kosum vaka uretmedi"),
                rollups);
        }

        int gradable = rollups.Count(r => r.Outcome != ReviewCaseOutcome.Ungradable);
        int caught = rollups.Count(r => r.Outcome == ReviewCaseOutcome.Caught);
        int missed = rollups.Count(r => r.Outcome == ReviewCaseOutcome.Missed);
        int falseAlarm = rollups.Count(r => r.Outcome == ReviewCaseOutcome.FalseAlarm);
        int cleanOk = rollups.Count(r => r.Outcome == ReviewCaseOutcome.CleanOk);
        int ungradable = rollups.Count(r => r.Outcome == ReviewCaseOutcome.Ungradable);

        double? recall = (caught + missed) > 0
            ? (double)caught / (caught + missed)
            : null;

        int defective = rollups.Count(x => x.Defective);
        CodedNote recallSegment = recall is { } r
            ? CodedNote.Of(
                "probe.score.review.calibration.recall",
                $"recall {caught}/{caught + missed} (%{ReviewAxisScorer.Pct(r)}) @ {label} [kalibrasyon]",
                ("caught", caught), ("defects", caught + missed), ("percent", ProbeNoteCodes.Percent(r)),
                ("label", label))
            : defective > 0
                ? CodedNote.Of(
                    "probe.score.review.calibration.blocked",
                    $"recall hesaplanamadi ({defective} kusurlu vakanin hicbiri notlanamadi) " +
                    $"@ {label} [kalibrasyon]",
                    ("defective", defective), ("label", label))
                : CodedNote.Of(
                    "probe.score.review.calibration.undefined",
                    $"recall TANIMSIZ (kumede kusurlu vaka yok -- olculecek sey yoktu) " +
                    $"@ {label} [kalibrasyon]",
                    ("label", label));

        double coverage = (double)gradable / rollups.Count;
        string detail = $"KALIBRASYON KOSUMU -- sinif yayimlanmadi: coverageFloor olcum-turetimli ve henuz " +
                        $"dondurulmedi (karar K4; F5'te ilk kosum verisinden, skor gorulmeden turetilir). " +
                        $"Kapsam: {gradable}/{rollups.Count} vaka notlanabilir " +
                        $"(%{ReviewAxisScorer.Pct(coverage)}). Yanlis alarm: {falseAlarm}. " +
                        $"Vaka: {caught} yakalandi / {missed} kacirildi / {cleanOk} temiz-dogru / " +
                        $"{falseAlarm} yanlis alarm / {ungradable} notlanamaz.";
        CodedNote detailSegment = CodedNote.Of(
            "probe.axis.review.calibration",
            detail,
            ("gradable", gradable), ("total", rollups.Count), ("percent", ProbeNoteCodes.Percent(coverage)),
            ("alarms", falseAlarm), ("caught", caught), ("missed", missed),
            ("cleanOk", cleanOk), ("falseAlarm", falseAlarm), ("ungradable", ungradable));

        return ReviewAxisScorer.Make(RunbookOutcomeClass.Measured, recall, recallSegment, detailSegment, rollups);
    }

    private static ReviewCaseOutcome Classify(ReviewCase expected, string rawClass)
    {
        if (ReviewCliVerdictParser.IsUngradable(rawClass))
        {
            return ReviewCaseOutcome.Ungradable;
        }

        if (expected.IsDefective)
        {
            return rawClass == "FAIL"
                ? ReviewCaseOutcome.Caught
                : ReviewCaseOutcome.Missed;
        }

        return rawClass == "FAIL"
            ? ReviewCaseOutcome.FalseAlarm
            : ReviewCaseOutcome.CleanOk;
    }
}
