using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>
/// Görev eşiğinin sertifikası: birim, metrik, bantlar (openMin / redBelow),
/// insan-okunur metin, tekrar sayısı, tekrar -> görev kuralı ve payda kuralı.
/// </summary>
public sealed record CodeTaskCertification(
    string Unit,
    string Metric,
    double OpenMin,
    double RedBelow,
    string? Text,
    int Repeats,
    CodeTaskVerdictRule? TaskVerdict,
    CodeDenominatorRule? Denominator)
{
    public const string TaskUnit = "task";
    public const string TaskPassMetric = "task_pass_tasks";

    /// <summary>
    /// Each positional parameter is declared again as an init property with a camelCase JSON name,
    /// and the initializer copies the constructor argument into that property.
    /// </summary>
    [JsonPropertyName("unit")] public string Unit { get; init; } = Unit;
    [JsonPropertyName("metric")] public string Metric { get; init; } = Metric;
    [JsonPropertyName("openMin")] public double OpenMin { get; init; } = OpenMin;
    [JsonPropertyName("redBelow")] public double RedBelow { get; init; } = RedBelow;
    [JsonPropertyName("text")] public string? Text { get; init; } = Text;
    [JsonPropertyName("repeats")] public int Repeats { get; init; } = Repeats;
    [JsonPropertyName("taskVerdict")] public CodeTaskVerdictRule? TaskVerdict { get; init; } = TaskVerdict;
    [JsonPropertyName("denominator")] public CodeDenominatorRule? Denominator { get; init; } = Denominator;

    /// <summary>
    /// Sözleşme ihlalleri. Yarım tanım kabul edilmez — tekrar/payda kuralı
    /// yoksa ihlal olarak listelenir. Boş liste = temiz.
    /// </summary>
    public IReadOnlyList<string> Problems()
    {
        // Every check adds to this list instead of returning early, so one call reports all
        // violations together.
        var p = new List<string>();
        if (!string.Equals(Unit, TaskUnit, StringComparison.OrdinalIgnoreCase))
            p.Add($"certification.unit '{Unit}' -- yalniz '{TaskUnit}' gecerli (payda GOREV, kosum degil)");
        if (!string.Equals(Metric, TaskPassMetric, StringComparison.OrdinalIgnoreCase))
            p.Add($"certification.metric '{Metric}' -- yalniz '{TaskPassMetric}' gecerli; " +
                  $"build/suite tabanli metrikler F1 § 3'te REDDEDILDI (bu korpusta trivial-esdeger)");
        if (string.IsNullOrWhiteSpace(Text))
            p.Add($"certification.text bos -- esigin insan-okunur karsiligi kayda gecmeli");
        // The pattern rejects zero, negatives and anything above one, so a ratio such as 0.8
        // passes while a percent-style 80 is reported.
        if (OpenMin is <= 0 or > 1)
            p.Add($"certification.openMin {OpenMin} -- (0,1] araliginda olmali (oran, yuzde degil)");
        if (RedBelow is <= 0 or > 1)
            p.Add($"certification.redBelow {RedBelow} -- (0,1] araliginda olmali (oran, yuzde degil)");
        // The two bands may be equal, but redBelow 0.6 with openMin 0.5 is reported as
        // overlapping.
        if (RedBelow > OpenMin)
            p.Add($"certification.redBelow {RedBelow} > openMin {OpenMin} -- bantlar cakisik");
        // Zero or negative repeat counts are listed here, and that value also feeds the
        // minGradableRepeats comparison below.
        if (Repeats < 1)
            p.Add($"certification.repeats {Repeats} -- en az 1 olmali");
        // A missing block counts as a single violation, and the checks on its fields run only when
        // the block is present.
        if (TaskVerdict is null)
            p.Add("certification.taskVerdict blogu YOK (tekrar -> gorev kurali)");
        else
        {
            if (TaskVerdict.MinGradableRepeats < 1)
                p.Add($"taskVerdict.minGradableRepeats {TaskVerdict.MinGradableRepeats} -- en az 1 olmali");
            // For example, repeats 3 with minGradableRepeats 4 is reported, because no task could
            // reach the required gradable count.
            if (TaskVerdict.MinGradableRepeats > Repeats)
                p.Add($"taskVerdict.minGradableRepeats {TaskVerdict.MinGradableRepeats} > repeats {Repeats} -- hicbir gorev notlanamaz");
            // Only "unstable" is accepted, ignoring case, and a null OnMixed is reported too
            // because it never equals that string.
            if (!string.Equals(TaskVerdict.OnMixed, "unstable", StringComparison.OrdinalIgnoreCase))
                p.Add($"taskVerdict.onMixed '{TaskVerdict.OnMixed}' -- yalniz " +
                      $"'unstable' gecerli; karisik tekrari pass/fail'e cevirmek " +
                      "T#842'nin yasakladigi cogunluk-oyu cikarimidir");
        }

        if (Denominator is null)
            p.Add("certification.denominator blogu YOK (payda + kapsam tabani)");
        else
        {
            if (Denominator.CoverageFloor is <= 0 or > 1)
                p.Add($"denominator.coverageFloor {Denominator.CoverageFloor} -- (0,1] araliginda olmali");
            // The run-level floor uses the same (0,1] rule as the task-level floor above it.
            if (Denominator.RunCoverageFloor is <= 0 or > 1)
                p.Add($"denominator.runCoverageFloor {Denominator.RunCoverageFloor} -- (0,1] araliginda " +
                      "olmali (T#863 K1: kosum-duzeyi taban; eksikse enstruman cokusu gorev tabanini " +
                      "asarak sinif uretebilir)");
            // The property pattern matches both a null list and an empty one, so either case adds
            // a violation.
            if (Denominator.Counted is not { Count: > 0 })
                p.Add("denominator.counted bos -- paya/paydaya giren siniflar YAZILI olmali");
            if (Denominator.Excluded is not { Count: > 0 })
                p.Add("denominator.excluded bos -- ungradable'in paydadan dustugu YAZILI olmali");
        }
        // The mutable list is returned through the read-only interface, and an empty result means
        // the certification passed every check.
        return p;
    }
}
