namespace PriroTec.Conductor.Dispatch.Builds;

using PriroTec.Conductor.Messages;
using System.Linq;

// The one place per-task totals are computed. The two views differ only in the key they group
// by, so they share one counting pass and one record type.
// A job counts under the task that opened it even when a later task shares it: the sharing task
// lists it among its shared jobs, while its volume and time count once, under the opener.
internal static class BuildGroupTotals
{
    public static string Note => ConductorMessages.Text("build.groups.note");

    public static string TaskNote => Note + " " + ConductorMessages.Text("build.groups.note#task");

    /// <summary>Totals per task and phase.</summary>
    public static IReadOnlyList<BuildGroupTotal> Compute(
        IReadOnlyList<BuildJobRecord> jobs, IReadOnlyList<BuildJobShare> shares
    ) => Count(jobs, shares, (task, phase) => (task, phase))
        .Select(c => new BuildGroupTotal(
            c.tally.Project, c.address.task, c.address.phase, c.tally.TaskRef,
            c.tally.Jobs, c.tally.RunMs, c.tally.QueueWaitMs, c.tally.TimedJobs, c.tally.Outcomes, c.tally.LastFinishedAt))
        .ToList();

    /// <summary>Totals per task: the same counting and the same rules, with the phase left out of the key, so the two views agree by construction.</summary>
    public static IReadOnlyList<BuildTaskTotal> ComputeTasks(
        IReadOnlyList<BuildJobRecord> jobs, IReadOnlyList<BuildJobShare> shares
    ) {
        var phases = Compute(jobs, shares).ToLookup(g => g.TaskNumber);
        return Count(jobs, shares, (task, _) => task)
            .Select(c => new BuildTaskTotal(
                c.tally.Project, c.address, c.tally.TaskRef,
                c.tally.Jobs, c.tally.RunMs, c.tally.QueueWaitMs, c.tally.TimedJobs, c.tally.Outcomes, c.tally.LastFinishedAt,
                phases[c.address].OrderBy(p => p.PhaseNumber).ToList()))
            .ToList();
    }

    public static IEnumerable<BuildGroupTotal> Order(IEnumerable<BuildGroupTotal> groups, string sort) =>
        (sort == "finished"
            ? groups.OrderByDescending(g => g.LastFinishedAt).ThenByDescending(g => g.RunMs)
            : groups.OrderByDescending(g => g.RunMs).ThenByDescending(g => g.LastFinishedAt))
        .ThenBy(g => g.TaskNumber)
        .ThenBy(g => g.PhaseNumber);

    public static IEnumerable<BuildTaskTotal> Order(IEnumerable<BuildTaskTotal> tasks, string sort) =>
        (sort == "finished"
            ? tasks.OrderByDescending(t => t.LastFinishedAt).ThenByDescending(t => t.RunMs)
            : tasks.OrderByDescending(t => t.RunMs).ThenByDescending(t => t.LastFinishedAt))
        .ThenBy(t => t.TaskNumber);

    private static IEnumerable<(TKey address, Tally tally)> Count<TKey>(
        IReadOnlyList<BuildJobRecord> jobs, IReadOnlyList<BuildJobShare> shares, Func<int, int, TKey> address
    ) where TKey : notnull {
        var byId = jobs.ToDictionary(j => j.Id, StringComparer.Ordinal);

        var opened = jobs.ToLookup(job => address(job.Request.TaskNumber, job.Request.PhaseNumber));
        var shared = shares
            .Where(s => byId.TryGetValue(s.JobId, out var job)
                && !EqualityComparer<TKey>.Default.Equals(address(job.Request.TaskNumber, job.Request.PhaseNumber), address(s.TaskNumber, s.PhaseNumber)))
            .GroupBy(s => address(s.TaskNumber, s.PhaseNumber))
            .ToDictionary(
                g => g.Key,
                g => g.Select(s => byId[s.JobId]).DistinctBy(j => j.Id).ToList()
            );

        return opened.Select(g => g.Key)
            .Union(shared.Keys)
            .Select(key =>
            {
                var ownJobs = opened[key].ToList();
                var tagged = shared.GetValueOrDefault(key) ?? [];
                var timings = BuildStats.Timed(ownJobs).ToList();
                return (key, new Tally(
                    ownJobs.Count > 0 ? ownJobs[0].Request.Project : tagged[0].Request.Project,
                    ownJobs.Select(j => j.Request.TaskRef).FirstOrDefault(r => !string.IsNullOrWhiteSpace(r)),
                    new BuildGroupJobs(ownJobs.Count, tagged.Count),
                    timings.Sum(t => t.runMs),
                    timings.Sum(t => t.queueWaitMs),
                    timings.Count,
                    BuildStats.Volume(ownJobs),
                    ownJobs.Concat(tagged).Max(j => j.FinishedAt)));
            })
            .ToList();
    }

    // One task's accumulation, in either view.
    private sealed record Tally(
        string Project,
        string TaskRef,
        BuildGroupJobs Jobs,
        long RunMs,
        long QueueWaitMs,
        int TimedJobs,
        BuildStatsVolume Outcomes,
        DateTimeOffset? LastFinishedAt
    );
}
