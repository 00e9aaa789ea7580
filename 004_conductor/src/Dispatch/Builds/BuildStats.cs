/*
 * Builds the build.stats report from job records: a UTC window ending at the close of the current
 * bucket, per-bucket volume, occupancy and durations with optional grouping, a summary,
 * bottlenecks with their wait reasons, per-lane and per-step rows, and failure classes. Jobs are
 * first filtered, then split into the window and the equal-length span before it; timeline
 * segments and the duration trend use every filtered job, not only those queued in the window.
 * Percentiles are nearest-rank and null for empty input.
 */
namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>build.stats raporunun hesabi: pencere, hacim, sureler (en yakin sira yuzdelikleri), kuyruk
/// dolulugu, darbogazlar, bekleme nedenleri, serit / adim satirlari ve hata siniflari.</summary>
public static class BuildStats
{
    /// <summary>Pencereden once kuyruga girip pencereye tasan isler icin okuma payi.</summary>
    public static readonly TimeSpan Lookback = TimeSpan.FromDays(1);

    /// <summary>Pencere: bitis su anki kovanin sonu, baslangic araligin uzunlugu kadar geri.</summary>
    public static (DateTimeOffset From, DateTimeOffset Until, TimeSpan Bucket) Window(string range, string bucket, DateTimeOffset now)
    {
        // Throws KeyNotFoundException for a bucket or range name not in the lookup tables.
        var step = BuildStatsBucketSize.Steps[bucket];
        var utc = now.ToUniversalTime();
        // Example: a one-hour bucket and now 10:17 UTC truncate to 10:00, so until is 11:00 and
        // the current partial bucket is included; from is until minus the range span.
        var until = new DateTimeOffset(utc.Ticks - utc.Ticks % step.Ticks, TimeSpan.Zero) + step;
        return (until - BuildStatsRange.Spans[range], until, step);
    }

    /// <summary>Calisma suresi ve kuyruk beklemesi olculmus (baslamis ve bitmis) isler.</summary>
    public static IEnumerable<(long runMs, long queueWaitMs)> Timed(IEnumerable<BuildJobRecord> jobs) =>
        jobs.Where(j => j is { StartedAt: not null, FinishedAt: not null })
            .Select(j => ((long)(j.FinishedAt!.Value - j.StartedAt!.Value).TotalMilliseconds, j.QueueWaitMs ?? 0));

    public static BuildStatsVolume Volume(IEnumerable<BuildJobRecord> jobs)
    {
        var list = jobs.ToList();
        var done = list.Where(j => j.Status == BuildJobStatus.Done).ToList();
        // Interrupted jobs are counted among done jobs and then taken out of the error count, so
        // each job lands in one column.
        var interrupted = done.Count(SqliteBuildJobStore.WasInterrupted);
        return new BuildStatsVolume(list.Count,
            done.Count(j => j.Outcome == BuildGateOutcome.Passed),
            done.Count(j => j.Outcome is BuildGateOutcome.Failed or BuildGateOutcome.StepFailed),
            done.Count(j => j.Outcome is BuildGateOutcome.Error or BuildGateOutcome.Refused or BuildGateOutcome.HostLost) - interrupted,
            interrupted,
            done.Count(j => j.Outcome is null or BuildGateOutcome.NotRun or BuildGateOutcome.Skipped or BuildGateOutcome.Pending or BuildGateOutcome.Unmeasured),
            list.Count - done.Count);
    }

    public static BuildStatsReport Compute(BuildStatsFilter filter, string range, string bucket, string? groupBy,
        DateTimeOffset now, IReadOnlyList<BuildJobRecord> jobs)
    {
        var (from, until, step) = Window(range, bucket, now);
        var span = BuildStatsRange.Spans[range];
        var matched = jobs.Where(filter.Matches).ToList();
        // The previous span has the same length and ends where the window starts; only the step
        // rows use it for comparison.
        var window = matched.Where(j => j.QueuedAt >= from && j.QueuedAt < until).ToList();
        var previous = matched.Where(j => j.QueuedAt >= from - span && j.QueuedAt < from).ToList();
        // Segments come from all filtered jobs, so work queued before the window still occupies
        // it.
        var segments = BuildStatsTimeline.Build(matched, from, until, now, step);
        var occupancy = BuildStatsTimeline.Occupancy(segments);

        var buckets = new List<BuildStatsBucket>();
        for (var start = from; start < until; start += step)
        {
            var end = start + step;
            var inBucket = window.Where(j => j.QueuedAt >= start && j.QueuedAt < end).ToList();
            // Without groupBy each bucket gets an empty group list.
            var groups = groupBy is null ? [] : inBucket.GroupBy(j => KeyOf(j, groupBy), StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new BuildStatsGroup(g.Key, Volume(g), Durations(g))).ToList();
            buckets.Add(new BuildStatsBucket(start, end, Volume(inBucket),
                BuildStatsTimeline.Occupancy([.. segments.Where(s => s.Start >= start && s.End <= end)]), Durations(inBucket), groups));
        }

        // Hours are UTC-truncated; on equal counts OrderBy picks the earliest hour, and an empty
        // window gives a null peak.
        var peakHour = window.GroupBy(j => new DateTimeOffset(j.QueuedAt.UtcTicks - j.QueuedAt.UtcTicks % TimeSpan.TicksPerHour, TimeSpan.Zero))
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key).FirstOrDefault();
        // Start of the first segment that reached the peak queue; null when the peak is zero.
        var queuePeak = segments.Where(s => s.Queue == occupancy.QueuePeak && s.Queue > 0).Select(s => (DateTimeOffset?)s.Start).FirstOrDefault();
        var waits = window.Select(j => BuildStatsTimeline.Wait(j, now)).OfType<(DateTimeOffset Start, DateTimeOffset End)>()
            .Select(w => (long)(w.End - w.Start).TotalMilliseconds).ToList();
        var durations = Durations(window);
        var summary = new BuildStatsSummary(Volume(window), peakHour?.Count() ?? 0, peakHour?.Key, occupancy.QueuePeak, queuePeak,
            occupancy.FullMs,
            occupancy.Capacity is { } cap && cap > 0 ? Math.Min(1.0, waits.Sum() / ((until - from).TotalMilliseconds * cap)) : null,
            durations.WaitP90Ms);

        var bottlenecks = BuildStatsTimeline.Bottlenecks(segments)
            .Select(b => new BuildStatsBottleneck(b.Start, b.End, b.Queue,
                WaitReasons(matched.Where(j => BuildStatsTimeline.Wait(j, now) is { } w && w.Start < b.End && w.End > b.Start))))
            .ToList();

        // Jobs without an origin are grouped under the lane "-".
        var lanes = window.GroupBy(j => j.Request.Origin?.Lane ?? "-", StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new BuildStatsLaneRow(g.Key, g.Count(), Durations(g).WaitP90Ms, Durations(g).RunP50Ms, WaitReasons(g)))
            .ToList();

        // Every finished job that did not pass counts as a failure, keyed by the wire name of its
        // class or "-", ordered by count descending, then by key.
        var failures = window.Where(j => j.Status == BuildJobStatus.Done && j.Outcome != BuildGateOutcome.Passed)
            .GroupBy(j => j.Class is { } c ? SqliteBuildJobStore.Wire(c) : "-", StringComparer.Ordinal)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new BuildStatsCount(g.Key, g.Count())).ToList();

        return new BuildStatsReport(filter, range, bucket, groupBy, from, until, summary, buckets, bottlenecks,
            WaitReasons(window), lanes, Steps(window, previous), failures, BuildDurationTrend.Compute(matched, now),
            new BuildStatsThresholds((long)BuildBottleneckThresholds.MinDuration.TotalMilliseconds,
                BuildBottleneckThresholds.OccupancyAbove, BuildBottleneckThresholds.MinQueue),
            BuildStatsReport.NoteCodeValue, null);
    }

    /// <summary>
    /// An unrecognised groupBy falls through to grouping by project; the step key is the job's last
    /// step name.
    /// </summary>
    private static string KeyOf(BuildJobRecord job, string groupBy) => groupBy switch
    {
        BuildStatsGroupBy.Step => job.Steps?.LastOrDefault()?.Name ?? "-",
        BuildStatsGroupBy.Lane => job.Request.Origin?.Lane ?? "-",
        BuildStatsGroupBy.Trigger => job.Request.Origin?.Trigger ?? "-",
        BuildStatsGroupBy.App => job.Request.App,
        _ => job.Request.Project,
    };

    /// <summary>
    /// Only jobs that both started and finished contribute: p90 of queue wait, p50 and p90 of run
    /// time.
    /// </summary>
    private static BuildStatsDurations Durations(IEnumerable<BuildJobRecord> jobs)
    {
        var timed = Timed(jobs).ToList();
        var runs = timed.Select(t => t.runMs).ToList();
        return new BuildStatsDurations(timed.Count, Percentile(timed.Select(t => t.queueWaitMs), 90), Percentile(runs, 50), Percentile(runs, 90));
    }

    private static BuildWaitReasons WaitReasons(IEnumerable<BuildJobRecord> jobs)
    {
        // "?" marks a job with no admission record, "" one admitted without a wait reason; the
        // five counts are taken from these strings.
        var reasons = jobs.Select(j => j.Admission is null ? "?" : j.Admission.WaitReason ?? "").ToList();
        return new BuildWaitReasons(reasons.Count(r => r == BuildQueueAdmission.SlotFull), reasons.Count(r => r == BuildQueueAdmission.TreeBusy),
            reasons.Count(r => r == ""), reasons.Count(r => r == "?"), reasons.Count(r => r == BuildQueueAdmission.AcceptSlotFull));
    }

    private static IReadOnlyList<BuildStatsStepRow> Steps(IReadOnlyList<BuildJobRecord> window, IReadOnlyList<BuildJobRecord> previous)
    {
        // Flattens every step of every job into a lookup by step name, keeping the owning job for
        // the interrupted check.
        static ILookup<string, (BuildJobRecord Job, BuildStepResult Step)> ByName(IEnumerable<BuildJobRecord> jobs) =>
            jobs.SelectMany(j => (j.Steps ?? []).Select(s => (Job: j, Step: s))).ToLookup(x => x.Step.Name, StringComparer.Ordinal);
        var before = ByName(previous);
        return ByName(window).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g =>
        {
            var ms = g.Select(x => x.Step.DurationMs).ToList();
            // A lookup returns an empty sequence for a missing key, so a step new to this window
            // gets a null prior percentile.
            var old = before[g.Key].Select(x => x.Step.DurationMs).ToList();
            var p50 = Percentile(ms, 50);
            var prior = Percentile(old, 50);
            return new BuildStatsStepRow(g.Key, ms.Count, g.Count(x => x.Step.Run.Green),
                g.Count(x => x.Step.Run.Measured && !x.Step.Run.Green),
                g.Count(x => !x.Step.Run.Measured || SqliteBuildJobStore.WasInterrupted(x.Job) && ReferenceEquals(x.Step, x.Job.Steps![^1])),
                p50, Percentile(ms, 90), prior, Percentile(old, 90),
                p50 is { } now && prior is > 0 ? (double)(now - prior.Value) / prior.Value : null);
        }).ToList();
    }

    /// <summary>En yakin sira yuzdeligi; deger yoksa null.</summary>
    private static long? Percentile(IEnumerable<long> values, int percent)
    {
        var sorted = values.Order().ToList();
        // Nearest rank: 5 values at 90 percent gives ceil(4.5) = 5, index 4; 4 values at 50 gives
        // index 1. Math.Max keeps percent 0 at index 0.
        return sorted.Count == 0 ? null : sorted[Math.Max(0, (int)Math.Ceiling(percent / 100.0 * sorted.Count) - 1)];
    }
}
