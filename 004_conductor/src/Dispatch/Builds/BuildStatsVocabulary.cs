namespace PriroTec.Conductor.Dispatch.Builds;

// The typed wire shapes of GET /api/builds/stats. One C# type per wire shape.
// Duration values carry the <c>Ms</c> suffix and are milliseconds; queue_peak
// is an instantaneous point count.

/// <summary>
/// The recognised stats filter parameters. <c>null</c> means absent — omitted
/// filters match all jobs.
/// </summary>
public sealed record BuildStatsFilter(
    string? Project = null,
    string? App = null,
    string? Lane = null,
    string? Trigger = null)
{
    /// <summary>The known <c>trigger</c> values.</summary>
    public static readonly IReadOnlySet<string> Triggers =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "lane-request",
            "verify-dispatch", "accept-gate", "lane-probe", "lane-old-code",
        };

    /// <summary>Whether a job belongs to this filter's slice.</summary>
    public bool Matches(BuildJobRecord job) =>
        (Project is null || job.Request.Project == Project)
        && (App is null || job.Request.App == App)
        && (Lane is null || job.Request.Origin?.Lane == Lane)
        && (Trigger is null || job.Request.Origin?.Trigger == Trigger);
}

/// <summary>
/// The <c>totals</c> / grouped-row volume shape — one C# type, two uses.
/// </summary>
public sealed record BuildStatsVolume(
    int Total, int Passed, int Failed, int Error, int Interrupted, int Skipped, int Open);

/// <summary>
/// The duration part of an aggregate, in milliseconds; null when there is
/// no value.
/// </summary>
public sealed record BuildStatsDurations(
    int Samples, long? WaitP90Ms, long? RunP50Ms, long? RunP90Ms);

/// <summary>
/// Lane occupancy. <c>queuePeak</c> is the instantaneous queued-point depth.
/// </summary>
public sealed record BuildStatsOccupancy(
    int QueuePeak, double RunningAvg, int? Capacity, long? FullMs, double? Utilization);

/// <summary>One grouped or flat row.</summary>
public sealed record BuildStatsGroup(string Key, BuildStatsVolume Volume, BuildStatsDurations Durations);
