using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration.Screens;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// The served <c>MeasureCeiling</c> terminal payload — the SHIPPED
/// wire value. Superset of the table row: Ceiling/CeilingTps/
/// HeadroomMib/RunId/MeasuredAt are the EXISTING recorded fields,
/// <c>DiskConfigHash</c> the disk-content hash,
/// <c>AllocObservation</c>/<c>KCacheQuantization</c>/
/// <c>VCacheQuantization</c> the dedicated observation columns
/// (null = not recorded), <c>OffloadRatio</c> — and
/// <c>Prediction</c> the involved model's prediction inputs. State
/// comes from the live screen verdict, never from the saved EffortState.
/// </summary>
/// <param name="State">Live ceiling-search verdict: DOLUYOR / OLCULDU / OLCULMEDI / ULASILAMADI.</param>
/// <param name="Prediction">
/// The involved (model,<see cref="Ceiling"/>) pair's prediction
/// inputs — every key/type/semantics via
/// <c>PredictionConfigSnapshot.Describe</c> (single source shared with
/// the GPUKONTROL prediction card).
/// </param>
public sealed record MeasuredCeilingView(
    string ModelKey,
    string State,
    long? Ceiling,
    double? CeilingTps,
    int? HeadroomMib,
    string? RunId,
    DateTimeOffset? MeasuredAt,
    string? DiskConfigHash,
    string? AllocObservation,
    string? KCacheQuantization,
    string? VCacheQuantization,
    double? OffloadRatio,
    PredictionConfigSnapshot Prediction,
    bool ConfigRecorded,
    string? Staleness,
    string? CurrentConfigHash,
    IReadOnlyList<CeilingHistoryEntry> SameConfigHistory,
    int OtherConfigCount,
    bool? SearchCapped,
    HardwareSignature? Hardware,
    CeilingBlockedAttempt? LastBlockedAttempt);

/// <summary>
/// The served <c>MeasureEffort</c> terminal payload — the SHIPPED
/// wire value, RECEIPT-PROVEN complete (docs/EFFORT-OBSERVED.md): the
/// CURRENT probe state (<c>State</c> — screen without a ceiling baseline,
/// LIVE); the stored snapshot (<c>Classes</c>/<c>RunId</c>/<c>MeasuredAt</c>/
/// <c>DiskConfigHash</c> — stale ones named by <c>Detail.Staleness</c>);
/// the model's profile identity (<c>Hardware</c>) and the exact detail
/// (<c>Detail</c> — sound names, fragment texts, missing representatives,
/// back-off tiers). An unmeasured/ceiling-pending model yields the same
/// served "olçülmedi" shape with <c>Classes</c> empty.
/// </summary>
public sealed record MeasuredEffort(
    string ModelKey,
    string State,
    IReadOnlyList<IReadOnlyList<string>> Classes,
    string? RunId,
    DateTimeOffset? MeasuredAt,
    string? DiskConfigHash,
    HardwareSignature? Hardware,
    EffortDetail? Detail)
{
    /// <summary>The distinct class fingerprints, first-occurrence order.</summary>
    public IReadOnlyList<string> Selectable { get; init; } = Array.Empty<string>();

    public static MeasuredEffort NotMeasured(string modelKey) =>
        new(modelKey, "OLCULMEDI",
            Array.Empty<IReadOnlyList<string>>(), null, null, null, null, null);
}
