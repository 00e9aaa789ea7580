/*
 * Holds what was read from one disk config file; Unresolved builds the value-less form for None,
 * Ambiguous and Unreadable, and LoadConfigProbe adds a summary or warnings with a with-expression.
 */
namespace PriroTec.LmStudio;

/// <summary>LM Studio'nun model basi disk config'inin okunmus hali (yukleme + ornekleme alanlari).</summary>
public sealed record LoadConfigSnapshot
{
    public LoadConfigState State { get; init; }
    public string Source { get; init; } = "";
    /// <summary>
    /// Unresolved fills this with the state and source; Locate and Parse may replace it.
    /// </summary>
    public string Summary { get; init; } = "";
    public string ContentHash { get; init; } = "";
    public long? ContextLength { get; init; }
    public long? EvalBatchSize { get; init; }
    public long? ParallelSessions { get; init; }
    public string? KCacheQuantization { get; init; }
    public string? VCacheQuantization { get; init; }
    public double? OffloadRatio { get; init; }
    public long? Seed { get; init; }
    /// <summary>
    /// Left null in unresolved snapshots.
    /// </summary>
    public PredictionConfigSnapshot? Prediction { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>Okunamayan/bulunamayan config: durum ve kaynak (yol) adlanir, deger tasimaz.</summary>
    public static LoadConfigSnapshot Unresolved(LoadConfigState state, string source) =>
        new() { State = state, Source = source, Summary = $"disk config {state}: {source}" };
}
