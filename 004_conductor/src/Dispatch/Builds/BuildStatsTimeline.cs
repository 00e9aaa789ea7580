/*
 * Turns build job records into a timeline of how many jobs were waiting and running across a
 * window. Wait and Run derive each job's queued and running intervals. Build sweeps those
 * intervals into back-to-back segments, each carrying the queue size, the running count and the
 * admission capacity in force. Occupancy and Bottlenecks then summarize a segment list, and
 * Bottlenecks relies on the segments being ordered and touching so it can merge neighbours.
 */
namespace PriroTec.Conductor.Dispatch.Builds;

internal static class BuildStatsTimeline
{
    public static (DateTimeOffset Start, DateTimeOffset End)? Wait(
        BuildJobRecord job, DateTimeOffset now)
    {
        // Null when an admission has no position, or when there is neither an admission nor a
        // start.
        if (job.Admission is { Position: null } || job.Admission is null && job.StartedAt is null)
            return null;
        // A started job waited until StartedAt, a Done job that never started waited until
        // FinishedAt, and any other job is still waiting at now.
        var end = job.StartedAt ?? (job.Status == BuildJobStatus.Done ? job.FinishedAt : now);
        if (end is not { } endAt || endAt <= job.QueuedAt)
            return null;
        return (job.QueuedAt, endAt);
    }

    public static (DateTimeOffset Start, DateTimeOffset End)? Run(
        BuildJobRecord job, DateTimeOffset now)
    {
        if (job.StartedAt is not { } start)
            return null;
        // An unfinished job runs up to now; a Done job with no FinishedAt, or with a zero-length
        // run, gives null.
        var end = job.Status == BuildJobStatus.Done ? job.FinishedAt : now;
        return end is { } e && e > start ? (start, e) : null;
    }

    public sealed record Segment(
        DateTimeOffset Start, DateTimeOffset End, int Queue, int Running, int? Capacity)
    {
        public long Ms => (long)(End - Start).TotalMilliseconds;

        public bool Full => Capacity is { } c && Running >= c;

        /// <summary>
        /// With capacity 10, running 10 gives 1.0 and counts when the queue is 3 or more; running 9
        /// gives exactly 0.9 and does not.
        /// </summary>
        public bool Bottleneck =>
            Capacity is { } c && c > 0 && (double)Running / c > 0.9 && Queue >= 3;
    }

    public static IReadOnlyList<Segment> Build(
        IReadOnlyList<BuildJobRecord> jobs, DateTimeOffset from, DateTimeOffset end,
        DateTimeOffset now, TimeSpan step)
    {
        if (end <= from)
            return [];

        var events = new List<(DateTimeOffset Time, int Queue, int Running)>();
        var cuts = new SortedSet<DateTimeOffset> { from, end };

        // Clips a span to the window and records a start delta with a matching negative delta at
        // its clipped end; a span wholly outside the window adds nothing.
        void Add((DateTimeOffset Start, DateTimeOffset End)? span, int q, int r)
        {
            if (span is not { } s || s.End <= from || s.Start >= end)
                return;
            var left = s.Start < from ? from : s.Start;
            var right = s.End > end ? end : s.End;
            events.Add((left, q, r));
            events.Add((right, -q, -r));
            cuts.Add(left);
            cuts.Add(right);
        }

        foreach (var job in jobs)
        {
            Add(Wait(job, now), 1, 0);
            Add(Run(job, now), 0, 1);
        }

        events.Sort((a, b) => a.Time.CompareTo(b.Time));
        // Capacity changes at each admitted job's QueuedAt, and changes inside the window become
        // cuts so that no segment straddles one.
        var caps = jobs
            .Where(j => j.Admission is not null)
            .Select(j => (j.QueuedAt, j.Admission!.Capacity))
            .OrderBy(c => c.QueuedAt).ToList();
        foreach (var c in caps.Where(c => c.QueuedAt > from && c.QueuedAt < end))
            cuts.Add(c.QueuedAt);
        for (var t = from + step; t < end; t += step)
            cuts.Add(t);
        var boundaries = cuts.ToList();

        var segments = new List<Segment>(boundaries.Count);
        var queue = 0;
        var running = 0;
        var ei = 0;
        var ci = 0;
        int? capacity = null;

        for (var i = 0; i < boundaries.Count - 1; i++)
        {
            var start = boundaries[i];
            // Every event at or before the boundary is applied, so a span ending exactly here is
            // already removed and the order among same-time events does not matter.
            while (ei < events.Count && events[ei].Time <= start)
            {
                queue += events[ei].Queue;
                running += events[ei].Running;
                ei++;
            }
            // Takes the latest admission queued at or before the segment start, including ones
            // before from, and stays null until the first.
            while (ci < caps.Count && caps[ci].QueuedAt <= start)
            {
                capacity = caps[ci].Capacity;
                ci++;
            }
            segments.Add(new Segment(start, boundaries[i + 1], queue, running, capacity));
        }

        return segments;
    }

    public static BuildStatsOccupancy Occupancy(IReadOnlyList<Segment> segments)
    {
        // Average running is weighted by segment length: 1000 ms at 2 plus 3000 ms at 4 gives 3.5.
        // Utilization is weighted the same way over capacity-known segments only, and is null when
        // there are none.
        var totalMs = segments.Sum(s => s.Ms);
        var measured = segments.Where(s => s.Capacity is not null).ToList();
        var weightedMs = measured.Sum(s => s.Ms);
        var peak = segments.Count == 0 ? 0 : segments.Max(s => s.Queue);
        return new BuildStatsOccupancy(
            peak,
            totalMs == 0 ? 0 : (double)segments.Sum(s => s.Running * s.Ms) / totalMs,
            measured.Count == 0 ? null : measured.Max(s => s.Capacity),
            measured.Count == 0 ? null : measured.Where(s => s.Full).Sum(s => s.Ms),
            weightedMs == 0 ? null : measured.Sum(s => (double)s.Running / s.Capacity!.Value * s.Ms) / weightedMs);
    }

    public static IReadOnlyList<(DateTimeOffset Start, DateTimeOffset End, int Queue)> Bottlenecks(
        IReadOnlyList<Segment> segments)
    {
        var found = new List<(DateTimeOffset, DateTimeOffset, int)>();
        (DateTimeOffset Start, DateTimeOffset End, int Queue)? open = null;

        void Close()
        {
            if (open is { End: var e, Start: var s, Queue: var q } && e - s >= BuildBottleneckThresholds.MinDuration)
                found.Add((s, e, q));
        }

        foreach (var seg in segments)
        {
            // A bottleneck segment whose start meets the open run's end extends that run and keeps
            // the larger queue; any other segment closes the run.
            if (seg.Bottleneck && open is { End: var joined, Start: var begin, Queue: var q } && joined == seg.Start)
            {
                open = (begin, seg.End, Math.Max(q, seg.Queue));
                continue;
            }
            Close();
            open = seg.Bottleneck ? (seg.Start, seg.End, seg.Queue) : null;
        }
        Close();
        return found;
    }
}
