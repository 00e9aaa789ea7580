namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// The build.stats read: how busy the build queue is and how long jobs wait before they
/// run, over a window.
/// </summary>
public sealed record BuildStatsReport(
    BuildStatsFilter Filter,
    string Range,
    string Bucket,
    string? GroupBy,
    DateTimeOffset From,
    DateTimeOffset Until,
    BuildStatsSummary Summary,
    IReadOnlyList<BuildStatsBucket> Buckets,
    IReadOnlyList<BuildStatsBottleneck> Bottlenecks,
    BuildWaitReasons WaitReasons,
    IReadOnlyList<BuildStatsLaneRow> Lanes,
    IReadOnlyList<BuildStatsStepRow> Steps,
    IReadOnlyList<BuildStatsCount> FailureClasses,
    BuildDurationTrendReport TestTrend,
    BuildStatsThresholds Thresholds,
    string? NoteCode,
    IReadOnlyDictionary<string, object?>? NoteParams)
{
    public const string NoteCodeValue = "build.stats.note";
}
