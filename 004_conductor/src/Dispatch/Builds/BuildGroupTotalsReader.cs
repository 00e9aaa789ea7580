/*
 * Builds paged per-task totals reports for one build filter. Each public read validates the
 * request through Page, then loads job records and shares for the filter's jobs. It computes
 * totals, orders all of them by the validated sort key and then slices the ordered list with skip
 * and take. Read groups by task and phase, and ReadTasks groups by task with its phases nested.
 * Both reports carry the unpaged group count, the next offset, the job count and the run time
 * summed over timed jobs.
 */
namespace PriroTec.Conductor.Dispatch.Builds;

using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

/// <summary>Per-task totals for one filter, sorted and paged: the work the grouped reports execute, now shared.</summary>
public sealed class BuildGroupTotalsReader(BuildService builds, IBuildJobStore store)
{
    /// <summary>Totals per task and phase.</summary>
    public BuildGroupReport Read(BuildGroupFilter filter, string sort, int? limit, int? offset)
    {
        // Validation comes before Load, so a rejected request reads neither the build list nor the
        // store.
        var (key, skip, take) = Page(filter, sort, limit, offset);
        var (jobs, shares) = Load(filter);
        var totals = BuildGroupTotals.Compute(jobs, shares);

        // Ordering the full totals before paging keeps every page a slice of one order;
        // totals.Count stays the unpaged group count even when the page holds fewer groups.
        var groups = BuildGroupTotals.Order(totals, key).Skip(skip).Take(take).ToList();
        return new BuildGroupReport(
            groups,
            totals.Count,
            skip,
            take,
            NextOffset: Next(skip, groups.Count, totals.Count),
            Filter: filter,
            Sort: key,
            Jobs: jobs.Count,
            RunMs: BuildStats.Timed(jobs).Sum(t => t.runMs),
            Note: BuildGroupTotals.Note);
    }

    /// <summary>Totals per task, each carrying its own phases: same filter, same paging, same numbers as <see cref="Read"/>, summed once more over the task.</summary>
    public BuildTaskGroupReport ReadTasks(BuildGroupFilter filter, string sort, int? limit, int? offset)
    {
        var (key, skip, take) = Page(filter, sort, limit, offset);
        var (jobs, shares) = Load(filter);
        var totals = BuildGroupTotals.ComputeTasks(jobs, shares);

        var groups = BuildGroupTotals.Order(totals, key).Skip(skip).Take(take).ToList();
        return new BuildTaskGroupReport(
            groups,
            totals.Count,
            skip,
            take,
            NextOffset: Next(skip, groups.Count, totals.Count),
            Filter: filter,
            Sort: key,
            Jobs: jobs.Count,
            RunMs: BuildStats.Timed(jobs).Sum(t => t.runMs),
            Note: BuildGroupTotals.TaskNote);
    }

    // One place for the validation the two groupings share, so the same request cannot pass
    // one and fail the other.
    private static (string key, int skip, int take) Page(
        BuildGroupFilter filter, string sort, int? limit, int? offset
    )
    {
        // Equal bounds are rejected as well as reversed ones, because a range with since equal to
        // until holds no time.
        if (filter?.Since is { } since && filter.Until is { } until && since >= until)
        {
            throw Reject(
                "build.groups.date.range.invalid",
                ConductorMessages.Text(
                    "build.groups.date.range.invalid",
                    ("since", since.ToString("O")),
                    ("until", until.ToString("O"))));
        }

        // A blank sort falls back to "run", and input such as " Run " normalises to "run"; the
        // rejection message quotes the raw value the caller sent.
        var key = string.IsNullOrWhiteSpace(sort) ? "run" : sort.Trim().ToLowerInvariant();
        if (!BuildGroupSort.All.Contains(key))
        {
            throw Reject(
                "build.groups.sort.invalid",
                ConductorMessages.Text(
                    "build.groups.sort.invalid",
                    ("value", sort),
                    ("set", string.Join(" | ", BuildGroupSort.All))));
        }

        // Without a limit the page holds 50 groups; only 1 to 200 inclusive is accepted, so 0 and
        // 201 are both rejected.
        var take = limit ?? 50;
        if (take is < 1 or > 200)
        {
            throw Reject(
                "build.groups.limit.invalid",
                ConductorMessages.Text("build.groups.limit.invalid", ("limit", take), ("max", 200)));
        }

        var skip = offset ?? 0;
        // An offset past the end still passes and yields an empty page whose NextOffset is null.
        if (skip < 0) throw Reject("build.groups.offset.invalid", ConductorMessages.Text("build.groups.offset.invalid"));
        return (key, skip, take);
    }

    private (List<BuildJobRecord> jobs, IReadOnlyList<BuildJobShare> shares) Load(BuildGroupFilter filter)
    {
        // Jobs and shares are both read for the same filter.Jobs, so the totals combine matching
        // sets.
        var jobs = BuildStatsReader.ReadJobs(builds.List, filter.Jobs);
        var shares = store.ListShares(filter.Jobs);
        return (jobs, shares);
    }

    /// <summary>
    /// With skip 40, count 10 and total 55 the next offset is 50; with skip 50, count 5 and total
    /// 55 it is null, meaning no further page.
    /// </summary>
    private static int? Next(int skip, int count, int total) =>
        skip + count >= total ? null : skip + count;

    private static ConductorException Reject(string code, string message) =>
        ConductorException.Rejected(code, message);
}
