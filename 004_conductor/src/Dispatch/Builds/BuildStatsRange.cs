namespace PriroTec.Conductor.Dispatch.Builds;

// Build stats vocabulary. GET /api/builds/stats and the build stats tool
// share these names, so operators and agents read the same output. Changing
// a name or the unit of a value is a contract change.

/// <summary>
/// Named range aliases. Only these four strings are recognised as a
/// <c>range</c> value.
/// </summary>
public static class BuildStatsRange
{
    public const string Day = "1d";
    public const string Week = "7d";
    public const string Month = "30d";
    public const string Quarter = "90d";

    /// <summary>The duration each <c>range</c> alias stands for.</summary>
    public static readonly IReadOnlyDictionary<string, TimeSpan> Spans =
        new Dictionary<string, TimeSpan>(StringComparer.Ordinal)
        {
            [Day] = TimeSpan.FromDays(1),
            [Week] = TimeSpan.FromDays(7),
            [Month] = TimeSpan.FromDays(30),
            [Quarter] = TimeSpan.FromDays(90),
        };

    /// <summary>
    /// Bucket width a request gets when it names none: <c>1d</c> and <c>7d</c>
    /// default to <c>hour</c>; every other range defaults to <c>day</c>.
    /// </summary>
    public static string DefaultBucket(string range) =>
        range is Day or Week ? BuildStatsBucketSize.Hour : BuildStatsBucketSize.Day;
}

/// <summary>Bucket width of <c>series</c>.</summary>
public static class BuildStatsBucketSize
{
    public const string Hour = "hour";
    public const string Day = "day";

    public static readonly IReadOnlyDictionary<string, TimeSpan> Steps =
        new Dictionary<string, TimeSpan>(StringComparer.Ordinal)
        {
            [Hour] = TimeSpan.FromHours(1),
            [Day] = TimeSpan.FromDays(1),
        };
}

/// <summary>
/// The closed <c>group_by</c> set.
/// </summary>
public static class BuildStatsGroupBy
{
    public const string Step = "step";
    public const string Lane = "lane";
    public const string Trigger = "trigger";
    public const string App = "app";
    public const string Project = "project";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Step, Lane, Trigger, App, Project,
    };
}

/// <summary>
/// The default bottleneck thresholds. A group is flagged occupancy-bound when
/// <c>running &gt; OccupancyAbove × cap</c> (strict >) AND maxQueue >= MinQueue
/// AND its p50 >= MinDuration.
/// </summary>
public static class BuildBottleneckThresholds
{
    /// <summary>Strict multiplier on the running cap.</summary>
    public const double OccupancyAbove = 0.9;

    /// <summary>Peak queue depth that counts as contention.</summary>
    public const int MinQueue = 3;

    /// <summary>P50 wall time below which the signal is noise.</summary>
    public static readonly TimeSpan MinDuration = TimeSpan.FromMinutes(30);
}
