/*
 * Counts open work by reading each task's phases and counting the phases whose status is not
 * terminal. The per-scope count reads phases for all open tasks in one batch call. The per-group
 * count reads phases only for task numbers not already known and fills one shared map from task
 * number to open count. It then tallies each group from that map. Each result keeps at most sample
 * refs.
 */
namespace PriroTec.Conductor.Dispatch.Clients;

public static partial class TaskServerClientExtensions
{
    /// <summary>Projenin açık görevlerindeki terminal-olmayan fazları scope'a göre sayar: scope başına
    /// görev sayısı, açık faz sayısı ve en çok <paramref name="sample"/> örnek ref.</summary>
    public static async Task<IReadOnlyDictionary<string, OpenWorkCount>> CountOpenPhasesByScopeAsync(
        this ITaskServerClient client, string project, string? app, int sample,
        CancellationToken cancellationToken = default)
    {
        var counts = new Dictionary<string, (int Tasks, int Phases, List<string> Refs)>(StringComparer.OrdinalIgnoreCase);
        var open = await client.ListOpenTasksAsync(project, app, cancellationToken);
        // The loop reads phases by index, so this relies on the call returning one phase list per
        // number, in the same order as open.
        var phases = await client.ListPhasesOfAsync(open.Select(t => t.Number).ToList(), cancellationToken);
        for (var index = 0; index < open.Count; index++)
        {
            // Phases with a blank scope are dropped. Trimming plus case-insensitive grouping makes
            // " Build" and "build" one key.
            var byScope = phases[index]
                .Where(phase => !string.IsNullOrWhiteSpace(phase.Scope) && !PhaseTerminalStatuses.IsTerminal(phase.Status))
                .GroupBy(phase => phase.Scope!.Trim(), StringComparer.OrdinalIgnoreCase);
            foreach (var scope in byScope)
            {
                // A task adds 1 to a scope's task count once, whatever number of its phases share
                // that scope. For example, three open phases in "api" add tasks+1 and phases+3.
                var (tasks, phaseCount, refs) = counts.GetValueOrDefault(scope.Key, (0, 0, new List<string>()));
                if (refs.Count < sample) refs.Add(PhaseTaskContext.RefOrNumber(open[index].TaskRef, open[index].Number));
                counts[scope.Key] = (tasks + 1, phaseCount + scope.Count(), refs);
            }
        }

        return counts.ToDictionary(
            c => c.Key,
            c => new OpenWorkCount(c.Value.Tasks, c.Value.Phases, c.Value.Refs),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>job scope'unda açık (terminal-olmayan) faz sayan şeklin TEK sözleşmesi: stuck göstergesi
    /// ve job tarama aynı okuma yolunu kullanır, iki kendi listesi yok. Task-level status YOK kuralı
    /// korunur: sayım daima fazlardan gelir, görev satırının kendi belirtmediği baskın durum türetilmez.
    /// <paramref name="knownOpen"/> içinde sayısı bilinen görevlerin fazları yeniden okunmaz.</summary>
    public static async Task<IReadOnlyList<OpenWorkCount>> CountOpenWorkByGroupAsync(
        this ITaskServerClient client, IReadOnlyList<IReadOnlyList<TaskSummary>> groups,
        int sample, IReadOnlyDictionary<int, int>? knownOpen, CancellationToken cancellationToken = default)
    {
        // A new dictionary is built, so the caller's knownOpen is never written to.
        var open = knownOpen is null ? new Dictionary<int, int>() : new Dictionary<int, int>(knownOpen);
        // Distinct reads a task once even when it appears in several groups.
        var unread = groups.SelectMany(g => g).Select(t => t.Number).Distinct()
            .Where(n => !open.ContainsKey(n)).ToList();
        var phases = await client.ListPhasesOfAsync(unread, cancellationToken);
        for (var index = 0; index < unread.Count; index++)
        {
            open[unread[index]] = phases[index].Count(phase => !PhaseTerminalStatuses.IsTerminal(phase.Status));
        }

        return groups.Select(g => Count(g, open, sample)).ToList();
    }

    private static OpenWorkCount Count(IEnumerable<TaskSummary> tasks, IReadOnlyDictionary<int, int> open, int sample)
    {
        var total = 0; var tasksWithWork = 0; var refs = new List<string>();
        foreach (var task in tasks)
        {
            // After the fill above, every task number of every group has an entry in open.
            var openInTask = open[task.Number];
            // Tasks with zero open phases add nothing and give no ref.
            if (openInTask <= 0) continue;
            tasksWithWork++; total += openInTask;
            if (refs.Count < sample) refs.Add(PhaseTaskContext.RefOrNumber(task.TaskRef, task.Number));
        }
        return new OpenWorkCount(tasksWithWork, total, refs);
    }

    public static async Task<OpenWorkCount> CountOpenWorkAsync(
        this ITaskServerClient client, IEnumerable<TaskSummary> tasks,
        int sample, CancellationToken cancellationToken = default)
    {
        // The tasks are treated as a single group with nothing known in advance, so every task's
        // phases are read.
        var groups = await client.CountOpenWorkByGroupAsync(new[] { tasks.ToList() }, sample, null, cancellationToken);
        return groups[0];
    }
}
