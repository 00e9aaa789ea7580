/*
 * Maps a JSON criterion file, whose keys are fixed by the JsonPropertyName attributes, onto a
 * record that counts traps as its unit and carries three nested rule blocks: trap verdict,
 * denominator and weak signal. Problems() checks the whole contract in one pass and returns
 * human-readable violation messages, where an empty list means the file is valid. The constants on
 * the nested records hold the only accepted text values, and Problems() compares against them
 * case-insensitively. A nested block that arrives as null is reported as a problem, not
 * dereferenced.
 */
using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>
/// Probe suite'in kriter sözleşmesinin CLI'a çevrilmiş karşılığı: koşu değil
/// TUZAK birim alınır ve oranın payda kuralı kendi dosyasına gömülür.
/// </summary>
public sealed record CliTrapCertification(
    [property: JsonPropertyName("unit")] string Unit,
    [property: JsonPropertyName("metric")] string Metric,
    [property: JsonPropertyName("openMin")] double OpenMin,
    [property: JsonPropertyName("redBelow")] double RedBelow,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("repeats")] int Repeats,
    [property: JsonPropertyName("trapVerdict")] CliTrapVerdictRule TrapVerdict,
    [property: JsonPropertyName("denominator")] CliDenominatorRule Denominator,
    [property: JsonPropertyName("weakSignal")] CliWeakSignalRule WeakSignal,
    [property: JsonPropertyName("criterionVersion")] string? CriterionVersion = null)
{
    /// <summary>Karar K1 — yalnız bu değer geçerlidir ("tuzak", "kosum" DEĞİL).</summary>
    public const string TrapUnit = "trap";

    /// <summary>
    /// Sözleşme ihlalleri. Boş = geçerli.
    /// </summary>
    public IReadOnlyList<string> Problems()
    {
        // Checks never return early, so a caller sees every violation at once instead of fixing
        // them one at a time.
        List<string> p = [];

        // The comparison ignores case, so "Trap" or "TRAP" passes. A null Unit fails the
        // comparison and is reported with an empty value in the message.
        if (!string.Equals(Unit, TrapUnit, StringComparison.OrdinalIgnoreCase))
        {
            p.Add($"unit '{Unit}' -- yalniz '{TrapUnit}' gecerli (karar K1: payda tuzak, kosum degil)");
        }

        if (string.IsNullOrWhiteSpace(Metric))
        {
            p.Add("metric bos");
        }

        if (string.IsNullOrWhiteSpace(Text))
        {
            p.Add("text bos -- esigin insan-okunur karsiligi kayda gecmeli");
        }

        // The pattern rejects zero, negatives and anything above 1. For example, 0.8 passes, but
        // 80 written as a percentage is reported.
        if (OpenMin is <= 0 or > 1)
        {
            p.Add($"openMin {OpenMin} -- (0,1] araliginda olmali (oran, yuzde degil)");
        }

        if (RedBelow is <= 0 or > 1)
        {
            p.Add($"redBelow {RedBelow} -- (0,1] araliginda olmali (oran, yuzde degil)");
        }

        // This runs even when a range check above already fired, so one bad value can produce two
        // messages. Equal values pass; for example, RedBelow 0.9 with OpenMin 0.8 is reported as
        // overlapping bands.
        if (RedBelow > OpenMin)
        {
            p.Add($"redBelow {RedBelow} > openMin {OpenMin} -- bantlar cakisik");
        }

        if (Repeats < 1)
        {
            p.Add($"repeats {Repeats} -- en az 1 olmali");
        }

        // The null test guards the else branch, which reads the block's members.
        if (TrapVerdict is null)
        {
            p.Add("trapVerdict blogu YOK (karar K2: tekrar -> tuzak kurali)");
        }
        else
        {
            if (TrapVerdict.MinGradableRepeats < 1)
            {
                p.Add($"trapVerdict.minGradableRepeats {TrapVerdict.MinGradableRepeats} -- en az 1 olmali");
            }

            // For example, with repeats 3 and minGradableRepeats 4, no trap could ever collect
            // enough gradable repeats to be graded.
            if (TrapVerdict.MinGradableRepeats > Repeats)
            {
                p.Add(
                    $"trapVerdict.minGradableRepeats {TrapVerdict.MinGradableRepeats} > repeats {Repeats} -- "
                    + "hicbir tuzak notlanamaz");
            }

            // Only the single constant value is accepted for mixed repeats; any other word,
            // including pass or fail, is listed as a problem.
            if (!string.Equals(TrapVerdict.OnMixed, CliTrapVerdictRule.UnstableOutcome,
                StringComparison.OrdinalIgnoreCase))
            {
                p.Add(
                    $"trapVerdict.onMixed '{TrapVerdict.OnMixed}' -- yalniz '{CliTrapVerdictRule.UnstableOutcome}' gecerli; "
                    + "karisik tekrari pass/fail'e cevirmek T#842'nin yasakladigi cogunluk-oyu cikarimidir");
            }
        }

        if (Denominator is null)
        {
            p.Add("denominator blogu YOK (karar K3: payda + kapsam tabani)");
        }
        else
        {
            // The same (0,1] ratio rule as openMin applies to both coverage floors.
            if (Denominator.CoverageFloor is <= 0 or > 1)
            {
                p.Add($"denominator.coverageFloor {Denominator.CoverageFloor} -- (0,1] araliginda olmali");
            }

            if (Denominator.RunCoverageFloor is <= 0 or > 1)
            {
                p.Add(
                    $"denominator.runCoverageFloor {Denominator.RunCoverageFloor} -- (0,1] araliginda olmali "
                    + "(T#863 K1: kosum-duzeyi taban; eksikse enstruman cokusu tuzak tabanini asarak sinif uretebilir)");
            }

            // A missing list and an empty list are treated the same; the entries themselves are
            // not inspected.
            if (Denominator.Counted is null || Denominator.Counted.Count == 0)
            {
                p.Add("denominator.counted bos -- paya/paydaya giren siniflar YAZILI olmali");
            }

            if (Denominator.Excluded is null || Denominator.Excluded.Count == 0)
            {
                p.Add("denominator.excluded bos -- ungradable'in paydadan dustugu YAZILI olmali");
            }
        }

        // The rule text is compared only when the block is present, via else-if, so a null block
        // yields exactly one message.
        if (WeakSignal is null)
        {
            p.Add("weakSignal blogu YOK (karar K4: pivot testi)");
        }
        else if (!string.Equals(WeakSignal.Rule, CliWeakSignalRule.PivotRule, StringComparison.OrdinalIgnoreCase))
        {
            p.Add(
                $"weakSignal.rule '{WeakSignal.Rule}' -- yalniz '{CliWeakSignalRule.PivotRule}' gecerli "
                + "(spec §R3: zayif sinyal dislanmaz da agirliklandirilmaz da)");
        }

        // The mutable list is handed back through the read-only interface, so an empty result is
        // the valid case.
        return p;
    }
}

/// <summary>Karar K2 — tuzak tohumu kuralı.</summary>
public sealed record CliTrapVerdictRule(
    [property: JsonPropertyName("minGradableRepeats")] int MinGradableRepeats,
    [property: JsonPropertyName("onMixed")] string OnMixed)
{
    /// <summary>
    /// Karışık tekrar sonucu. Karışık delilden <c>pass</c> ya da
    /// <c>fail</c> ÇIKARIMI YASAK; doğru istatistik dağılımdır.
    /// </summary>
    public const string UnstableOutcome = "unstable";
}

/// <summary>Karar K3 — paydanın dürüst tanımı.</summary>
public sealed record CliDenominatorRule(
    [property: JsonPropertyName("counted")] IReadOnlyList<string> Counted,
    [property: JsonPropertyName("excluded")] IReadOnlyList<string> Excluded,
    [property: JsonPropertyName("coverageFloor")] double CoverageFloor,
    [property: JsonPropertyName("runCoverageFloor")] double RunCoverageFloor);

/// <summary>Karar K4 — zayıf sinyal davranışı.</summary>
public sealed record CliWeakSignalRule(
    [property: JsonPropertyName("rule")] string Rule,
    [property: JsonPropertyName("onDivergence")] string OnDivergence)
{
    /// <summary>
    /// Spec R3 yaptırımı — zayıf sinyal DIŞLANMAZ da AĞIRLIKLANDIRILMAZ da;
    /// yalnız pivot testi geçerlidir.
    /// </summary>
    public const string PivotRule = "pivot";
}
