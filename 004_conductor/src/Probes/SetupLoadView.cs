namespace PriroTec.Conductor.Probes;

/// <summary>The load fields of a resolved setup.</summary>
public sealed record SetupLoadView(
    long? ContextLength,
    string? KCacheQuantization,
    string? VCacheQuantization,
    double? OffloadRatio,
    long? Seed,
    long? ParallelSessions,
    long? EvalBatchSize);
