/*
 * Immutable records that carry per-step build statistics, keyed counts and threshold settings,
 * with no logic beyond record value equality.
 */
namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// Percentile and change fields are nullable, so a row can hold run counts without any timing
/// values.
/// </summary>
public sealed record BuildStatsStepRow(
    string Step,
    int Runs,
    int Succeeded,
    int Failed,
    int Interrupted,
    long? P50Ms,
    long? P90Ms,
    long? PreviousP50Ms,
    long? PreviousP90Ms,
    double? P50Change);

public sealed record BuildStatsCount(string Key, int Count);

public sealed record BuildStatsThresholds(
    long MinDurationMs,
    double OccupancyAbove,
    int MinQueue);
