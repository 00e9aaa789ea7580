using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// Read endpoints for build job history and artifact details.
/// </summary>
public static class BuildEndpoints
{
    /// <summary>
    /// Build-job list page size used when the caller does not provide a limit.
    /// </summary>
    public const int DefaultLimit = 50;

    /// <summary>
    /// Maximum build-job list page size accepted by the server.
    /// </summary>
    public const int MaxLimit = 200;

    /// <summary>
    /// Returns a filtered page of recorded build jobs.
    /// </summary>
    /// <param name="task">Optional task-number filter.</param>
    /// <param name="phase">Optional generated-phase filter.</param>
    /// <param name="status">Optional lifecycle status filter.</param>
    /// <param name="tree">Optional source-tree family filter.</param>
    /// <param name="limit">Optional page size.</param>
    /// <param name="offset">Optional page offset.</param>
    /// <param name="builds">Build job service.</param>
    /// <param name="project">Optional exact project-GUID filter.</param>
    /// <param name="lane">Optional exact lane-label filter.</param>
    /// <param name="since">Optional lower bound on <c>CreatedUtc</c>.</param>
    /// <param name="until">Optional upper bound on <c>CreatedUtc</c>. Must be later than <paramref name="since"/>
    /// when both are given.</param>
    public static IResult GetBuilds(
        int? task, int? phase, string? status, string? tree, int? limit, int? offset, BuildService builds,
        string? project = null, string? lane = null, DateTimeOffset? since = default, DateTimeOffset? until = default)
    {
        // An explicit since >= until is rejected as an invalid date range.
        if (since is { } sinceBound && until is { } untilBound && sinceBound >= untilBound)
        {
            throw ConductorException.Rejected(
                "build.list.date.range.invalid",
                ConductorMessages.Text("build.list.date.range.invalid",
                    ("since", sinceBound.ToString("O")), ("until", untilBound.ToString("O"))));
        }

        var pageSize = limit ?? DefaultLimit;
        if (pageSize is < 1 or > MaxLimit)
        {
            throw ConductorException.Rejected(
                "build.list.limit.invalid",
                ConductorMessages.Text("build.list.limit.invalid", ("limit", pageSize), ("max", MaxLimit)));
        }

        var pageOffset = offset ?? 0;
        if (pageOffset < 0)
            throw ConductorException.Rejected("build.list.offset.invalid", ConductorMessages.Text("build.list.offset.invalid"));

        var filter = new BuildJobFilter(task, phase, ParseStatus(status), ParseTree(tree),
            Blank(project), Blank(lane), since, until);
        var page = builds.List(filter, pageOffset, pageSize);
        var next = pageOffset + page.Jobs.Count >= page.Total ? (int?)null : pageOffset + page.Jobs.Count;
        return Results.Ok(new BuildJobListReport(
            page.Jobs.Select(BuildJobListItem.From).ToList(),
            page.Total,
            pageOffset,
            pageSize,
            next,
            filter));
    }

    /// <summary>
    /// Returns one build job and its completion report for the requested view.
    /// </summary>
    public static IResult GetBuild(string id, string? detail, BuildService builds)
    {
        var view = BuildResultView.ParseDetail(detail);
        var job = builds.Get(id) ?? throw BuildService.NotFound(id);
        return Results.Ok(new BuildJobDetailReport(
            BuildJobListItem.From(job),
            BuildResultView.From(job, view),
            builds.ListRequests(job.Id),
            builds.ListRequestRows(job.Id)));
    }

    /// <summary>
    /// Returns build success, latency, throughput, and distribution statistics.
    /// </summary>
    public static IResult GetStats(
        string? range, string? bucket, string? groupBy, string? project, string? app, string? lane, string? trigger, BuildStatsReader stats)
    {
        var filter = new BuildStatsFilter(Blank(project), Blank(app), Blank(lane), Blank(trigger));
        return Results.Ok(stats.Read(filter, range, bucket, groupBy));
    }

    /// <summary>
    /// Returns grouped-by-<c>(project_guid, app_project_dir)</c> totals. Composes with <c>since</c> / <c>until</c>.
    /// </summary>
    public static IResult GetGroups(
        string? project, DateTimeOffset? since, DateTimeOffset? until,
        string? sort, int? limit, int? offset, BuildGroupTotalsReader groups)
    {
        var filter = new BuildGroupFilter(Blank(project), since, until);
        return Results.Ok(groups.Read(filter, sort, limit, offset));
    }

    /// <summary>
    /// Returns grouped-by-<c>(project_guid, app_project_dir, task_no)</c> totals — the task-axis sibling of
    /// <see cref="GetGroups"/>.
    /// </summary>
    public static IResult GetTaskGroups(
        string? project, DateTimeOffset? since, DateTimeOffset? until,
        string? sort, int? limit, int? offset, BuildGroupTotalsReader groups)
    {
        var filter = new BuildGroupFilter(Blank(project), since, until);
        return Results.Ok(groups.ReadTasks(filter, sort, limit, offset));
    }

    /// <summary>
    /// Trims a string filter and converts a blank string to <c>null</c>.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Parses an optional build-job lifecycle status filter.
    /// </summary>
    private static BuildJobStatus? ParseStatus(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "" => null,
        "queued" => BuildJobStatus.Queued,
        "running" => BuildJobStatus.Running,
        "done" => BuildJobStatus.Done,
        _ => throw ConductorException.Rejected("build.list.status.invalid", ConductorMessages.Text("build.list.status.invalid", ("value", value!))),
    };

    /// <summary>
    /// Parses an optional build-job source-tree filter.
    /// </summary>
    private static BuildTreeKind? ParseTree(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "" => null,
        "lane" => BuildTreeKind.Lane,
        "verify" => BuildTreeKind.Verify,
        "checkout" => BuildTreeKind.Checkout,
        _ => throw ConductorException.Rejected("build.list.tree.invalid", ConductorMessages.Text("build.list.tree.invalid", ("value", value!))),
    };
}
