using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>The closed <c>group_by</c> vocabulary: how a result's
/// model-aggregate rows bucket — by <c>turn</c>, <c>phase</c>, <c>task</c>,
/// <c>lane</c>, or <c>model</c>.</summary>
public static class TurnUsageGroupBy
{
    public const string Turn = "turn";
    public const string Phase = "phase";
    public const string Task = "task";
    public const string Lane = "lane";
    public const string Model = "model";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal) { Turn, Phase, Task, Lane, Model };
}

/// <summary>The carried filter set for a result: which turns a caller wants
/// out of a result — a project/task/phase/lane scope and/or a date range
/// given by <c>Since</c>/<c>Until</c>.</summary>
public sealed record TurnUsageFilter(
    string? Project = null,
    int? TaskNumber = null,
    int? PhaseNumber = null,
    string? Lane = null,
    DateTimeOffset? Since = null,
    DateTimeOffset? Until = null)
{
    /// <summary>True when either end of the date range is set.</summary>
    public bool HasDateRange => Since is not null || Until is not null;
}

/// <summary>The pagination contract: <c>Offset</c> skips that many rows of
/// the sorted set, <c>Limit</c> caps how many ride in the response.</summary>
public sealed record TurnUsagePage(int Offset, int Limit);

/// <summary>The closed <c>sort</c> vocabulary: <c>chronological</c>, a
/// token axis (<c>output</c>, <c>cache_write</c>, <c>cache_read</c>,
/// <c>input</c>), the turn count (<c>turns</c>) or the cache hit ratio
/// (<c>cache_hit_ratio</c>).</summary>
public static class TurnUsageSort
{
    public const string Chronological = "chronological";
    public const string Output = "output";
    public const string CacheWrite = "cache_write";
    public const string CacheRead = "cache_read";
    public const string Input = "input";
    public const string Turns = "turns";
    public const string CacheHitRatio = "cache_hit_ratio";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Chronological, Output, CacheWrite, CacheRead, Input, Turns, CacheHitRatio,
    };
}

/// <summary>The closed <c>direction</c> vocabulary: ascending or descending
/// for the one chosen sort. <see cref="DefaultFor"/> gives the default when
/// the caller omitted <c>direction</c>: <c>chronological</c> defaults
/// ascending, every other sort defaults descending (largest first).</summary>
public static class TurnUsageSortDirection
{
    public const string Asc = "asc";
    public const string Desc = "desc";

    public static string DefaultFor(string sort) =>
        sort == TurnUsageSort.Chronological ? Asc : Desc;

    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal) { Asc, Desc };
}
