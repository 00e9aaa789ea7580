/*
 * Builds the SQL text and Dapper parameters for listing build jobs under an optional filter. The
 * count, page and share queries all embed the same WHERE clause from Where, so the total, the page
 * and the share requests cover one set of jobs. Args adds every parameter, whether or not its
 * condition appears in the SQL.
 */
using System.Globalization;
using Dapper;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// The operator build view's listing query. The share fetch below repeats the
/// page query's exact filter, so both are built from the same
/// <see cref="Where"/> clause.
/// </summary>
internal static class BuildJobListQuery
{
    public static string CountSql(BuildJobFilter filter) =>
        $"SELECT COUNT(*) FROM BuildJobs {Where(filter)};";

    /// <summary>
    /// Sorting by Id after QueuedAt gives jobs queued at the same instant a fixed order, so
    /// LIMIT/OFFSET pages neither repeat nor skip them.
    /// </summary>
    public static string PageSql(BuildJobFilter filter) =>
        $"SELECT Record FROM BuildJobs {Where(filter)} " +
        "ORDER BY QueuedAt DESC, Id LIMIT @limit OFFSET @offset;";

    /// <summary>
    /// Filters on the whole matching job set, not just the current page, and keeps only unopened
    /// requests that carry both a task and a phase number.
    /// </summary>
    public static string SharesSql(BuildJobFilter filter) =>
        "SELECT JobId, TaskNumber, PhaseNumber FROM BuildJobRequests\n" +
        "WHERE Opened=0 AND TaskNumber IS NOT NULL AND PhaseNumber IS NOT NULL\n" +
        "  AND JobId IN (SELECT Id FROM BuildJobs " + Where(filter) + ");";

    public static DynamicParameters Args(BuildJobFilter filter, int offset, int limit)
    {
        var args = new DynamicParameters();
        args.Add("task", filter.TaskNumber);
        args.Add("phase", filter.PhaseNumber);
        // Enum filters are passed in their stored wire form; an unset filter passes null.
        args.Add("status", filter.Status is { } s ? SqliteBuildJobStore.Wire<BuildJobStatus>(s) : null);
        args.Add("tree", filter.TreeKind is { } t ? SqliteBuildJobStore.Wire<BuildTreeKind>(t) : null);
        args.Add("project", filter.Project);
        args.Add("lane", filter.Lane);
        args.Add("since", filter.Since is { } since ? Stamp(since) : null);
        args.Add("until", filter.Until is { } until ? Stamp(until) : null);
        args.Add("offset", offset);
        args.Add("limit", limit);
        return args;
    }

    /// <summary>
    /// Renders an instant as a UTC round-trip ("o") string, so that
    /// <c>Since</c>/<c>Until</c> compare as a text range against
    /// <c>QueuedAt</c>.
    /// </summary>
    public static string Stamp(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    private static string Where(BuildJobFilter filter)
    {
        var conditions = new List<string>();
        if (filter.TaskNumber is not null) conditions.Add("TaskNumber=@task");
        if (filter.PhaseNumber is not null) conditions.Add("PhaseNumber=@phase");
        if (filter.Status is not null) conditions.Add("Status=@status");
        if (filter.TreeKind is not null) conditions.Add("TreeKind=@tree");
        if (filter.Project is not null) conditions.Add("Project=@project");
        if (filter.Lane is not null) conditions.Add("Lane=@lane");
        // Since is inclusive and Until exclusive, so consecutive windows never overlap.
        if (filter.Since is not null) conditions.Add("QueuedAt>=@since");
        if (filter.Until is not null) conditions.Add("QueuedAt<@until");
        // With no filter this returns an empty string; with TaskNumber and Until set it yields
        // "WHERE TaskNumber=@task AND QueuedAt<@until".
        return conditions.Count == 0 ? "" : "WHERE " + string.Join(" AND ", conditions);
    }
}
