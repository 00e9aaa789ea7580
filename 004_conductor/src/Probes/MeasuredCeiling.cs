using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration.Screens;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Bir modelin tavan taramasinin sonucu: durum, tavan varsa degeri ve olcumun
/// baglami. Olcum yoksa State "OLCULMEDI" olur.
/// </summary>
public sealed record MeasuredCeiling(
    string ModelKey,
    string State,
    // Yalniz State == "TAVAN_VAR" iken kullanilabilir bir sinirdir.
    long? Ceiling,
    string? RunId,
    DateTimeOffset? MeasuredAt,
    string? DiskConfigHash,
    string? AllocObservation,
    double? CeilingTps,
    int? HeadroomMib = null,
    string? KCacheQuantization = null,
    string? VCacheQuantization = null,
    double? OffloadRatio = null,
    PredictionConfigSnapshot? Prediction = null,
    HardwareSignature? Hardware = null,
    bool? SearchCapped = null
)
{
    public static MeasuredCeiling NotMeasured(string modelKey) => new(
        modelKey,
        "OLCULMEDI",
        null,
        null,
        null,
        null,
        null,
        null
    );

    public bool ConfigRecorded => KCacheQuantization is not null || VCacheQuantization is not null;

    public bool HardwareRecorded => Hardware is not null;

    public bool CeilingIsBound => HasUsableBound && SearchCapped != true;

    public bool AllocObserved => string.Equals(AllocObservation, "acik", StringComparison.Ordinal);

    public bool HasUsableBound => State == "TAVAN_VAR" && Ceiling is > 0;
}
