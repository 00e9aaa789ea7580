using PriroTec.LmStudio;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// A JSON-safe resolution of the screen's current target for the on-disk state: the
/// <see cref="PriroTec.LmStudio.ConfigState"/> enum flattened to its name, the hoisted
/// backend-shaping fields, and the per-model pin prediction when one exists.
/// </summary>
public sealed record DiskConfigView(
    string State,
    string Source,
    string Summary,
    string ContentHash,
    string Origin,
    string PinReason,
    /// <summary>Resolved k-cache quantization; null when nothing resolved.</summary>
    string? KCacheQuantization = null,
    /// <summary>Resolved v-cache quantization; null when nothing resolved.</summary>
    string? VCacheQuantization = null,
    /// <summary>Resolved reproducibility seed; null when unset.</summary>
    long? Seed = null,
    /// <summary>Resolved offload ratio; null when unset.</summary>
    double? OffloadRatio = null,
    /// <summary>The resolved pinned context length (preserved name); null when unset.</summary>
    long? ConfigContextLength = null,
    /// <summary>Resolved parallel sessions; null when unset.</summary>
    long? ParallelSessions = null,
    /// <summary>Resolved evaluation batch size; null when unset.</summary>
    long? EvalBatchSize = null,
    /// <summary>The per-model pin prediction when one exists; null outside Pinned with a matched prediction.</summary>
    PredictionConfigSnapshot? Prediction = null)
{
    /// <summary>Project a <see cref="ScreenConfigResolution"/> to its disk-safe screen view.</summary>
    public static DiskConfigView From(ScreenConfigResolution resolution) =>
        new(resolution.Snapshot.State.ToString(),
            resolution.Snapshot.Source,
            resolution.Snapshot.Summary,
            resolution.Snapshot.ContentHash,
            resolution.OriginText,
            resolution.PinReason,
            resolution.Snapshot.KCacheQuantization,
            resolution.Snapshot.VCacheQuantization,
            resolution.Snapshot.Seed,
            resolution.Snapshot.OffloadRatio,
            resolution.Snapshot.ContextLength,
            resolution.Snapshot.ParallelSessions,
            resolution.Snapshot.EvalBatchSize,
            resolution.Snapshot.Prediction);
}
