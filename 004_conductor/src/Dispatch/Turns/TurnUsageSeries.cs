/*
 * Defines the value types for time series of per-turn token usage: a default sort order, range and
 * bucket-size keys mapped to time spans, a turn subject built from a ledger entry, token counts
 * with a derived cache hit ratio, and coverage counts. Range and bucket keys are matched
 * ordinally, so lookups are case-sensitive.
 */
using System.Globalization;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record TurnUsageOrder(string Sort, string Dir)
{
    public static readonly TurnUsageOrder Default = new("chronological", "asc");
}

public static class TurnUsageSeriesRange
{
    public const string Day = "1d";
    public const string Week = "7d";
    public const string Month = "30d";

    /// <summary>
    /// The ordinal comparer means "7D" is not found, only the exact constant "7d".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, TimeSpan> Spans =
        new Dictionary<string, TimeSpan>(StringComparer.Ordinal)
        {
            [Day] = TimeSpan.FromDays(1),
            [Week] = TimeSpan.FromDays(7),
            [Month] = TimeSpan.FromDays(30)
        };
}

public static class TurnUsageSeriesBucketSize
{
    public const string Hour = "hour";
    public const string Day = "day";

    public static readonly IReadOnlyDictionary<string, TimeSpan> Steps =
        new Dictionary<string, TimeSpan>(StringComparer.Ordinal)
        {
            [Hour] = TimeSpan.FromHours(1),
            [Day] = TimeSpan.FromDays(1)
        };
}

public sealed record TurnUsageFact(
    TurnUsageSubject Turn,
    IReadOnlyList<TurnUsageRow> Rows);

public sealed record TurnUsageSubject(
    string DispatchId,
    int? TaskNumber,
    int? PhaseNumber,
    string? Lane,
    string? TaskRef,
    DateTimeOffset? ClosedAt,
    string UsageStatus,
    string? IssueRef = null,
    int? IssueWorkOrdinal = null)
{
    public static TurnUsageSubject From(TurnLedgerEntry entry) => new(
        entry.DispatchId,
        entry.TaskNumber,
        entry.PhaseNumber,
        entry.Lane,
        entry.TaskRef,
        entry.ClosedAt,
        entry.UsageStatus,
        entry.IssueRef,
        entry.IssueWorkOrdinal);

    /// <summary>
    /// Turns without an issue ref group by task number, or by task and phase when phase is set, so
    /// task 4 phase 2 gives "4/2". Turns with an issue ref group by that ref, plus "/w" and the
    /// work ordinal when phase is set. A null task number without phase gives "".
    /// </summary>
    internal string GroupKey(bool phase)
    {
        if (string.IsNullOrEmpty(IssueRef))
            return phase ? $"{TaskNumber}/{PhaseNumber}" : TaskNumber?.ToString(CultureInfo.InvariantCulture) ?? "";
        return phase ? $"{IssueRef}/w{IssueWorkOrdinal}" : IssueRef;
    }
}

public sealed record TurnUsageTokens(
    long? InputTokens,
    long? OutputTokens,
    long? CacheWrite1h,
    long? CacheWrite5m,
    long? CacheRead,
    int MessageCount)
{
    /// <summary>
    /// Share of cache reads among all input-side tokens, or null when any of the four counts is
    /// missing or their sum is not positive; reads 300, writes 50 and 50, input 100 gives 300/500 =
    /// 0.6.
    /// </summary>
    public double? CacheHitRatio
    {
        get
        {
            if (CacheRead is null
                || CacheWrite1h is null
                || CacheWrite5m is null
                || InputTokens is null)
            {
                return null;
            }

            long cache = CacheRead.Value;
            long write1h = CacheWrite1h.Value;
            long write5m = CacheWrite5m.Value;
            long input = InputTokens.Value;
            long denominator = cache + write1h + write5m + input;
            return denominator <= 0 ? null : (double)cache / denominator;
        }
    }
}

public sealed record TurnUsageCoverage(int Turns, int Measured, int Partial, int Unmeasured, int NotMeasured, bool Complete);
