using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// build.stats - how busy the queue is and how long jobs wait, per run.
///
/// Reads the run rows through BuildService and hands them to BuildStats for the report shape.
/// </summary>
public sealed class BuildStatsReader
{
    private readonly BuildService builds;
    private readonly TimeProvider clock;

    /// <summary>Rows fetched per page of the store read.</summary>
    private const int PageSize = 500;

    public BuildStatsReader(BuildService builds, TimeProvider clock)
    {
        this.builds = builds;
        this.clock = clock;
    }

    /// <param name="filter">The caller-chosen artifact filter.</param>
    /// <param name="range">
    /// Range token. Default 7d; a value outside the set is build.stats.range.invalid.
    /// </param>
    /// <param name="bucket">
    /// Bucket token - the histogram grain. Default is the range's grain; a value outside the set
    /// is build.stats.bucket.invalid.
    /// </param>
    /// <param name="groupBy">
    /// Axis that mints one scorecard per value. Default none; a value outside the set is
    /// build.stats.group.by.invalid.
    /// </param>
    public BuildStatsReport Read(BuildStatsFilter filter, string? range, string? bucket, string? groupBy)
    {
        // Resolve every argument before any store call: a rejected read touches nothing.
        var rangeToken = string.IsNullOrWhiteSpace(range) ? "7d" : range.Trim().ToLowerInvariant();
        if (!BuildStatsRange.Spans.ContainsKey(rangeToken))
            throw Reject(
                "build.stats.range.invalid",
                ConductorMessages.Text("build.stats.range.invalid", ("value", range!), ("set", string.Join(" | ", BuildStatsRange.Spans.Keys))));

        var bucketToken = string.IsNullOrWhiteSpace(bucket) ? BuildStatsRange.DefaultBucket(rangeToken) : bucket.Trim().ToLowerInvariant();
        if (!BuildStatsBucketSize.Steps.ContainsKey(bucketToken))
            throw Reject(
                "build.stats.bucket.invalid",
                ConductorMessages.Text("build.stats.bucket.invalid", ("value", bucket!), ("set", string.Join(" | ", BuildStatsBucketSize.Steps.Keys))));

        var groupToken = string.IsNullOrWhiteSpace(groupBy) ? null : groupBy.Trim().ToLowerInvariant();
        if (groupToken != null && !BuildStatsGroupBy.All.Contains(groupToken))
            throw Reject(
                "build.stats.group.by.invalid",
                ConductorMessages.Text("build.stats.group.by.invalid", ("value", groupBy!), ("set", string.Join(" | ", BuildStatsGroupBy.All.Order(StringComparer.Ordinal)))));

        var trigger = filter.Trigger;
        if (trigger != null && !BuildStatsFilter.Triggers.Contains(trigger))
            throw Reject(
                "build.stats.trigger.invalid",
                ConductorMessages.Text("build.stats.trigger.invalid", ("value", trigger), ("set", string.Join(" | ", BuildStatsFilter.Triggers.Order(StringComparer.Ordinal)))));

        // The clock is read once, so every fact in the report describes the same instant.
        var now = clock.GetUtcNow();
        var (from, until, bucketSpan) = BuildStats.Window(rangeToken, bucketToken, now);
        var spanStart = from - BuildStatsRange.Spans[rangeToken];
        var trendStart = now - (2 * BuildDurationTrend.Window);
        var fetchFrom = (spanStart < trendStart ? spanStart : trendStart) - BuildStats.Lookback;

        var jobs = ReadJobs(
            builds.List,
            new BuildJobFilter(null, null, null, null, null, null, fetchFrom, until));

        return BuildStats.Compute(filter, rangeToken, bucketToken, groupToken, now, jobs);
    }

    /// <summary>
    /// Pages List to exhaustion, deduping by id while keeping order. Offset paging over a table
    /// that is mutating underneath can return a row twice at a boundary.
    /// </summary>
    internal static List<BuildJobRecord> ReadJobs(Func<BuildJobFilter, int, int, BuildJobPage> list, BuildJobFilter filter)
    {
        var jobs = new List<BuildJobRecord>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var offset = 0;
        while (true)
        {
            var page = list(filter, offset, PageSize);
            jobs.AddRange(page.Jobs.Where(j => seen.Add(j.Id)));
            if (page.Jobs.Count < PageSize)
                break;
            offset += PageSize;
        }
        return jobs;
    }

    private static ConductorException Reject(string code, string message) =>
        ConductorException.Rejected(code, message);
}
