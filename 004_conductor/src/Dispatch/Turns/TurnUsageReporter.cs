using System.Collections.Generic;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Reads and backfills measured usage for already-recorded Conductor turns.
/// </summary>
public sealed class TurnUsageReporter
{
    private ITurnLedger ledger;

    private TurnSessionHost host;

    private TimeProvider clock;

    /// <summary>How many backfill failure reasons the report carries.</summary>
    public const int BackfillReportedFailures = 20;

    /// <summary>The row-count a grouped-totals page defaults to.</summary>
    public const int UsageGroupsDefaultLimit = 50;

    /// <summary>The largest page a caller may ask for.</summary>
    public const int UsageGroupsMaxLimit = 200;

    public TurnUsageReporter(ITurnLedger ledger, TurnSessionHost host, TimeProvider clock)
    {
        this.ledger = ledger;
        this.host = host;
        this.clock = clock;
    }

    /// <summary>
    /// The free-text note a turn carries when no worker session was ever minted.
    /// </summary>
    public static CodedText UnbornUsageNote
        => CodedText.Of(
            "turn.usage.note.unborn",
            ConductorMessages.Text("turn.note.usage.unborn"));

    /// <summary>
    /// Measures usage for closed turns that have no stored usage yet and records it in the ledger. Turns without
    /// a worker session are recorded as unmeasured; the others are measured from their transcript.
    /// </summary>
    /// <param name="ct">Cancels outstanding transcript/measurement work.</param>
    public async Task<TurnUsageBackfillReport> BackfillUsageAsync(CancellationToken ct = default)
    {
        IReadOnlyList<TurnLedgerEntry> candidates = ledger.ListClosedWithoutUsage();
        var recorded = new Dictionary<string, int>(StringComparer.Ordinal);
        var reasons = new List<string>();
        foreach (TurnLedgerEntry entry in candidates)
        {
            ct.ThrowIfCancellationRequested();
            TurnUsageMeasurement measurement;
            if (entry.TurnId is null)
            {
                measurement = host.UnmeasuredUsage(UnbornUsageNote);
            }
            else
            {
                TurnTranscriptLoad transcript = await host.LoadTranscriptAsync(
                    entry.TurnId, entry.SessionId, entry.WorktreePath, entry.Lane, entry.Target, ct);
                measurement = await host.MeasureUsageAsync(
                    entry.TurnId, entry.SessionId, entry.WorktreePath, entry.Lane, entry.Target,
                    transcript,
                    ledger.ListReplacedSessions(entry.DispatchId),
                    ct);
            }

            if (!ledger.RecordUsage(entry.DispatchId, measurement))
            {
                continue;
            }

            recorded[measurement.Status] = recorded.GetValueOrDefault(measurement.Status) + 1;
            if (measurement.Status == "unmeasured" && reasons.Count < BackfillReportedFailures)
            {
                reasons.Add($"{entry.DispatchId}: {measurement.Note}");
            }
        }

        int measured = recorded.GetValueOrDefault("measured");
        int partial = recorded.GetValueOrDefault("partial");
        int unmeasured = recorded.GetValueOrDefault("unmeasured");
        var summaryText = CodedText.Of(
            "turn.usage.report.backfill",
            ConductorMessages.Text(
                "turn.usage.report.backfill",
                ("candidates", candidates.Count),
                ("measured", measured),
                ("partial", partial),
                ("unmeasured", unmeasured)),
            ("candidates", candidates.Count),
            ("measured", measured),
            ("partial", partial),
            ("unmeasured", unmeasured));
        var notes = unmeasured <= reasons.Count
            ? new List<CodedText>()
            : [
                CodedText.Of("turn.usage.report.backfill.listed", ConductorMessages.Text("turn.usage.report.backfill.listed", ("listed", reasons.Count)), ("listed", reasons.Count)),
            ];
        return new TurnUsageBackfillReport(
            candidates.Count, measured, partial, unmeasured, reasons,
            summaryText.Text + string.Concat(notes.Select(static p => " " + p.Text)),
            summaryText.Code,
            summaryText.Params,
            notes.Select(static p => p.Part("notes")).ToList());
    }

    /// <summary>Reads usage for one ledger turn from its stored identity. Closed turns come from the ledger;
    /// open turns get a fresh transcript measurement without persisting partial totals.</summary>
    public async Task<TurnUsageSummary> ReadTurnUsageAsync(string turnId, CancellationToken ct = default)
    {
        string id = (turnId ?? "").Trim();
        if (id.Length == 0) throw TurnErrors.IdRequired();
        TurnLedgerEntry? entry = ledger.Find(id);
        if (entry is null)
        {
            throw TurnErrors.NotFound(id,
                ConductorMessages.Text("turn.not.found#part.where.ledger"),
                ConductorMessages.Text("turn.not.found#part.detail.usage"));
        }

        if (entry.ClosedAt is not null)
        {
            return TurnUsageSummary.From(entry, ledger.ListUsage(entry.DispatchId));
        }

        return await ReadLiveUsageAsync(entry, entry.TurnId, entry.SessionId, entry.WorktreePath,
            entry.Lane, entry.Target, ct);
    }

    /// <summary>Computes a live usage measurement for one turn. Minted turns use their worker session;
    /// turns without a worker yet receive the unmeasured standing.</summary>
    private async Task<TurnUsageSummary> ReadLiveUsageAsync(
        TurnLedgerEntry entry, string? turnId, string? sessionId, string cwd,
        string lane, string target, CancellationToken ct)
    {
        TurnUsageMeasurement measurement = turnId is null
            ? host.UnmeasuredUsage(UnbornUsageNote)
            : await host.MeasureUsageAsync(
                turnId, sessionId, cwd, lane, target,
                await host.LoadTranscriptAsync(turnId, sessionId, cwd, lane, target, ct),
                ledger.ListReplacedSessions(entry.DispatchId),
                ct);
        return TurnUsageSummary.FromLive(entry, measurement);
    }

    /// <summary>Overlays usage on all non-ledger-only roster rows of the report. Every returned TurnView carries
    /// its own Usage summary and turns without a worker remain unmeasured rather than failing the whole roster.</summary>
    public async Task<TurnRosterReport> WithUsageAsync(TurnRosterReport report, CancellationToken ct = default)
    {
        return report with { Turns = await WithUsageAsync(report.Turns, ct) };
    }

    // ─── usage ─────────────────────────────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Attaches usage to every roster row that has a ledger entry. Ledger-only rows and rows without an entry
    /// are returned unchanged. Closed turns read their stored usage in one batch; open turns get a fresh live
    /// measurement through the same path a single-turn read uses.
    /// </summary>
    private async Task<IReadOnlyList<TurnView>> WithUsageAsync(
        IReadOnlyList<TurnView> views, CancellationToken ct)
    {
        IReadOnlyDictionary<string, TurnLedgerEntry> entries = ledger.FindMany(
            views.Where(v => !TurnStanding.IsLedgerOnly(v.Standing)).Select(v => v.Id));
        IReadOnlyDictionary<string, IReadOnlyList<TurnUsageRow>> closedUsage = ledger.ListUsage(entries.Values
            .Where(e => e.ClosedAt is not null)
            .Select(e => e.DispatchId));
        var result = new List<TurnView>(views.Count);
        foreach (TurnView view in views)
        {
            if (TurnStanding.IsLedgerOnly(view.Standing) || !entries.TryGetValue(view.Id, out TurnLedgerEntry? entry))
            {
                result.Add(view); // ledger-only or without a ledger entry: left unchanged
                continue;
            }
            var usage = entry.ClosedAt is not null
                ? TurnUsageSummary.From(entry, closedUsage[entry.DispatchId])
                : await ReadLiveUsageAsync(entry, entry.TurnId, view.SessionId, view.Cwd, view.Lane, view.Target, ct);
            result.Add(view with { Usage = usage });
        }
        return result;
    }

    /// <summary>Portfolio-level usage totals. Grouping, paging and ordering options are validated before any
    /// query runs; the ledger's usage facts are then aggregated.</summary>
    public TurnUsageTotalsReport ReadUsageTotals(
        TurnUsageFilter filter, string? groupBy, int? limit = null, int? offset = null,
        string? sort = null, string? dir = null)
    {
        string? group = string.IsNullOrWhiteSpace(groupBy) ? null : groupBy.Trim().ToLowerInvariant();
        if (group is not null && !TurnUsageGroupBy.All.Contains(group))
        {
            throw Reject("turn.usage.group.by.invalid",
                ConductorMessages.Text("turn.usage.group.by.invalid",
                    ("value", groupBy!),
                    ("allowed", string.Join(" | ", TurnUsageGroupBy.All.Order(StringComparer.Ordinal)))));
        }
        ValidateUsageFilter(filter);
        if (filter.Since is { } since && filter.Until is { } until && since >= until)
        {
            throw Reject("turn.usage.date.range.invalid",
                ConductorMessages.Text("turn.usage.date.range.invalid",
                    ("since", since.ToString("O")),
                    ("until", until.ToString("O"))));
        }

        int rowLimit = limit ?? UsageGroupsDefaultLimit;
        if (rowLimit < 1 || rowLimit > UsageGroupsMaxLimit)
        {
            throw Reject("turn.usage.limit.invalid",
                ConductorMessages.Text("turn.usage.limit.invalid",
                    ("limit", rowLimit),
                    ("max", UsageGroupsMaxLimit)));
        }
        int rowOffset = offset ?? 0;
        if (rowOffset < 0)
        {
            throw Reject("turn.usage.offset.invalid", ConductorMessages.Text("turn.usage.offset.invalid"));
        }
        string sortKey = string.IsNullOrWhiteSpace(sort) ? "chronological" : sort.Trim().ToLowerInvariant();
        if (!TurnUsageSort.All.Contains(sortKey))
        {
            throw Reject("turn.usage.sort.invalid",
                ConductorMessages.Text("turn.usage.sort.invalid",
                    ("value", sort!),
                    ("allowed", string.Join(" | ", TurnUsageSort.All.Order(StringComparer.Ordinal))),
                    ("default", "chronological")));
        }
        string sortDirection = string.IsNullOrWhiteSpace(dir)
            ? TurnUsageSortDirection.DefaultFor(sortKey)
            : dir.Trim().ToLowerInvariant();
        if (!TurnUsageSortDirection.All.Contains(sortDirection))
        {
            throw Reject("turn.usage.sort.dir.invalid",
                ConductorMessages.Text("turn.usage.sort.dir.invalid",
                    ("value", dir!),
                    ("asc", "asc"),
                    ("desc", "desc"),
                    ("chronological", "chronological")));
        }

        return TurnUsageTotals.Aggregate(
            filter,
            group,
            ledger.ListUsageFacts(filter),
            new TurnUsagePage(rowOffset, rowLimit),
            new TurnUsageOrder(sortKey, sortDirection));
    }

    /// <summary>A fixed-cadence usage series — the same fact filter totals read, narrowed to a calendar window
    /// split into buckets. The only allowed grouping is by model.</summary>
    public TurnUsageSeriesReport ReadUsageSeries(
        TurnUsageFilter filter, string? range, string? bucket, string? groupBy)
    {
        string rangeName = string.IsNullOrWhiteSpace(range) ? "7d" : range.Trim().ToLowerInvariant();
        string bucketName = string.IsNullOrWhiteSpace(bucket) ? "day" : bucket.Trim().ToLowerInvariant();
        string? groupName = string.IsNullOrWhiteSpace(groupBy) ? null : groupBy.Trim().ToLowerInvariant();
        if (!TurnUsageSeriesRange.Spans.ContainsKey(rangeName))
        {
            throw Reject("turn.usage.range.invalid",
                ConductorMessages.Text("turn.usage.range.invalid",
                    ("value", range!),
                    ("allowed", string.Join(" | ", TurnUsageSeriesRange.Spans.Keys))));
        }
        if (!TurnUsageSeriesBucketSize.Steps.ContainsKey(bucketName))
        {
            throw Reject("turn.usage.bucket.invalid",
                ConductorMessages.Text("turn.usage.bucket.invalid",
                    ("value", bucket!),
                    ("allowed", string.Join(" | ", TurnUsageSeriesBucketSize.Steps.Keys))));
        }
        if (groupName is not null && groupName != "model")
        {
            throw Reject("turn.usage.series.group.by.invalid",
                ConductorMessages.Text("turn.usage.series.group.by.invalid",
                    ("value", groupBy!),
                    ("model", "model")));
        }
        ValidateUsageFilter(filter);

        DateTimeOffset now = clock.GetUtcNow();
        (DateTimeOffset firstStart, DateTimeOffset end, TimeSpan step) =
            TurnUsageTotals.SeriesWindow(rangeName, bucketName, now);
        TurnUsageFilter windowed = filter with { Since = firstStart, Until = end };
        return TurnUsageTotals.Series(
            windowed, rangeName, bucketName, groupName, now,
            ledger.ListUsageFacts(windowed));
    }

    /// <summary>
    /// Filter guard that runs before any query. A single task-number filter is legal on its own and covers
    /// every phase of that task; a phase number is only accepted together with a task number.
    /// </summary>
    private static void ValidateUsageFilter(TurnUsageFilter filter)
    {
        if (filter.PhaseNumber is not null && filter.TaskNumber is null)
        {
            throw Reject(
                "turn.usage.phase.requires.task",
                ConductorMessages.Text("turn.usage.phase.requires.task"));
        }
    }

    private static ConductorException Reject(string code, string message) =>
        ConductorException.Rejected(code, message);
}
