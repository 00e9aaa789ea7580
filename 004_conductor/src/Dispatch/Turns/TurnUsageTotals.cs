/*
 * Turns per-turn usage facts into two reports: a paged, sorted totals report and a time series of
 * fixed-size UTC buckets. Both build on Sum, which adds token rows, and CoverageOf, which counts
 * turns by usage status. Totals can be grouped by model, turn, phase, task or lane, and the groups
 * are ordered and then paged. Each report carries coded messages whose code and parameters come
 * from ConductorMessages.
 */
using System.Text.Json;
using PriroTec.Conductor.Raw;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

// Kullanim toplamlari: satirlarin toplami, gruplanmis sayfa ve sabit aralikli seri.
public static class TurnUsageTotals
{
    /// <summary>
    /// With no rows, Aggregate returns the seed unchanged, so every token total is null and the
    /// message count is 0.
    /// </summary>
    public static TurnUsageTokens Sum(IEnumerable<TurnUsageRow> rows) =>
        rows.Aggregate(new TurnUsageTokens(null, null, null, null, null, 0), (t, r) => new TurnUsageTokens(
            TurnSessionHost.Add(t.InputTokens, r.InputTokens), TurnSessionHost.Add(t.OutputTokens, r.OutputTokens),
            TurnSessionHost.Add(t.CacheWrite1h, r.CacheWrite1h), TurnSessionHost.Add(t.CacheWrite5m, r.CacheWrite5m),
            TurnSessionHost.Add(t.CacheRead, r.CacheRead), t.MessageCount + r.MessageCount));

    // Kapsam: olculen, kismi, olculemeyen ve hic olculmemis turlar.
    public static TurnUsageCoverage CoverageOf(IReadOnlyCollection<TurnUsageFact> facts)
    {
        int Count(string status) => facts.Count(f => f.Turn.UsageStatus == status);
        int measured = Count("measured"), partial = Count("partial"), unmeasured = Count("unmeasured");
        // Anything other than the three known statuses falls here, including a null status.
        var notMeasured = facts.Count - measured - partial - unmeasured;
        // The all-measured flag compares against the full count, so an empty list reports true (0
        // == 0).
        return new(facts.Count, measured, partial, unmeasured, notMeasured, measured == facts.Count);
    }

    // Kodlu metin: ayni parametrelerle hem metin hem kod.
    private static CodedText Coded(string code, params (string Name, object? Value)[] p) =>
        CodedText.Of(code, ConductorMessages.Text(code, p), p);

    private static CodedText CoverageMessage(TurnUsageCoverage c) => Coded(TurnUsageReportCodes.Coverage,
        ("turns", c.Turns), ("measured", c.Measured), ("partial", c.Partial), ("unmeasured", c.Unmeasured),
        ("notMeasured", c.NotMeasured));

    /// <summary>
    /// The first close time is the earliest ClosedAt in the group. Callers only pass non-empty
    /// lists, because GroupBy groups and model groups filtered to Count &gt; 0 always contain
    /// facts.
    /// </summary>
    private static TurnUsageGroup Group(string key, IReadOnlyCollection<TurnUsageFact> facts) =>
        new(key, CoverageOf(facts), Sum(facts.SelectMany(f => f.Rows)), facts.Min(f => f.Turn.ClosedAt));

    // Model gruplamasinda bir tur her modelinde, yalniz o modelin satirlariyla sayilir.
    private static IReadOnlyList<TurnUsageGroup> Groups(IReadOnlyList<TurnUsageFact> facts, string? group) => group switch
    {
        null => [],
        TurnUsageGroupBy.Model => facts.SelectMany(f => f.Rows.Select(r => r.Model)).Distinct(StringComparer.Ordinal)
            .Select(m => Group(m, facts.Select(f => f with { Rows = f.Rows.Where(r => r.Model == m).ToList() })
                .Where(f => f.Rows.Count > 0).ToList()))
            .ToList(),
        _ => facts.GroupBy(f => group switch
            {
                TurnUsageGroupBy.Turn => f.Turn.DispatchId,
                TurnUsageGroupBy.Phase => f.Turn.GroupKey(true),
                TurnUsageGroupBy.Task => f.Turn.GroupKey(false),
                _ => f.Turn.Lane ?? "",
            }, StringComparer.Ordinal)
            .Select(g => Group(g.Key, g.ToList())).ToList(),
    };

    private static IReadOnlyList<TurnUsageGroup> Sorted(IEnumerable<TurnUsageGroup> groups, TurnUsageOrder order)
    {
        // Missing token values sort as 0. A missing cache hit ratio sorts as -1, below any real
        // ratio. The default key is the first close time, with null treated as MinValue.
        Func<TurnUsageGroup, object?> key = order.Sort switch
        {
            TurnUsageSort.Output => g => g.Tokens.OutputTokens ?? 0,
            TurnUsageSort.Input => g => g.Tokens.InputTokens ?? 0,
            TurnUsageSort.CacheRead => g => g.Tokens.CacheRead ?? 0,
            TurnUsageSort.CacheWrite => g => (g.Tokens.CacheWrite1h ?? 0) + (g.Tokens.CacheWrite5m ?? 0),
            TurnUsageSort.Turns => g => g.Coverage.Turns,
            TurnUsageSort.CacheHitRatio => g => g.Tokens.CacheHitRatio ?? -1,
            _ => g => g.FirstClosedAt ?? DateTimeOffset.MinValue,
        };
        var ordered = order.Dir == TurnUsageSortDirection.Desc ? groups.OrderByDescending(key) : groups.OrderBy(key);
        // Ties are broken by ordinal group key, so equal totals come out in a stable order.
        return ordered.ThenBy(g => g.Key, StringComparer.Ordinal).ToList();
    }

    public static TurnUsageTotalsReport Aggregate(TurnUsageFilter filter, string? group, IReadOnlyList<TurnUsageFact> facts,
        TurnUsagePage page, TurnUsageOrder order)
    {
        var coverage = CoverageOf(facts);
        // A null group yields no groups, so the page is empty and the total is 0, while the
        // overall coverage and sums still cover every fact.
        var all = Sorted(Groups(facts, group), order);
        // Example: offset 20, limit 10 and 35 groups gives next = 30; with exactly 30 groups, next
        // is null.
        int? next = page.Offset + page.Limit < all.Count ? page.Offset + page.Limit : null;
        var message = CoverageMessage(coverage);
        // The notes are the coverage message, then the date-axis note only when the filter has a
        // date range, then the page note.
        var parts = new List<CodedPart> { message.Part(TurnUsageReportCodes.NotesSlot) };
        if (filter.HasDateRange)
            parts.Add(Coded(TurnUsageReportCodes.DateAxis).Part(TurnUsageReportCodes.NotesSlot));
        parts.Add(Coded(TurnUsageReportCodes.Page, ("offset", page.Offset), ("limit", page.Limit), ("total", all.Count))
            .Part(TurnUsageReportCodes.NotesSlot));
        // The totals sum every fact's rows, not just the groups on the current page.
        return new TurnUsageTotalsReport(filter, group ?? "", coverage, Sum(facts.SelectMany(f => f.Rows)),
            all.Skip(page.Offset).Take(page.Limit).ToList(), all.Count, page.Offset, page.Limit, next,
            message.Code, message.Params, parts, order.Sort, order.Dir);
    }

    // Seri penceresi: simdiyi iceren kovanin sonu, aralik kadar geri.
    public static (DateTimeOffset FirstStart, DateTimeOffset End, TimeSpan Step) SeriesWindow(string range, string bucket, DateTimeOffset now)
    {
        var step = TurnUsageSeriesBucketSize.Steps[bucket];
        var utc = now.ToUniversalTime();
        // Example: a one-hour step and now = 10:17 UTC floors to 10:00, giving end = 11:00; a
        // 24-hour range then starts the first bucket at 11:00 the previous day.
        var end = new DateTimeOffset(utc.Ticks - utc.Ticks % step.Ticks, TimeSpan.Zero) + step;
        return (end - TurnUsageSeriesRange.Spans[range], end, step);
    }

    public static TurnUsageSeriesReport Series(TurnUsageFilter filter, string range, string bucket, string? group,
        DateTimeOffset now, IReadOnlyList<TurnUsageFact> facts)
    {
        var (from, until, step) = SeriesWindow(range, bucket, now);
        var buckets = new List<TurnUsageSeriesBucket>();
        for (var start = from; start < until; start += step)
        {
            // Buckets are half-open, so a turn closing exactly on a boundary counts in the later
            // bucket.
            var inBucket = facts.Where(f => f.Turn.ClosedAt >= start && f.Turn.ClosedAt < start + step).ToList();
            // Any non-null group value produces per-model groups in each bucket, whichever
            // grouping was requested.
            buckets.Add(new(start, start + step, CoverageOf(inBucket), Sum(inBucket.SelectMany(f => f.Rows)),
                group is null ? [] : Groups(inBucket, TurnUsageGroupBy.Model)));
        }
        // Coverage and sums here span all facts, including turns that closed outside the series
        // window.
        var coverage = CoverageOf(facts);
        var note = Coded(TurnUsageReportCodes.SeriesNote, ("range", range), ("bucket", bucket));
        var message = CoverageMessage(coverage);
        return new TurnUsageSeriesReport(filter, range, bucket, group ?? "", from, until, coverage,
            Sum(facts.SelectMany(f => f.Rows)), buckets, note.Code, note.Params, message.Code, message.Params);
    }
}
