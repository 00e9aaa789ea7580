using System.Net.Http.Json;
using System.Text.Json;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>
/// TaskServerClient'ın görev/faz READ sınırları tek yerde.
/// DispatchScope ve companion <c>conductor show</c> aynı sözleşmeyi kullanır.
/// </summary>
public static partial class TaskServerClientExtensions
{
    /// <summary>Açık faz taraması: sayfa boyutu 200 = sunucu ListTasks üst sınırı (clamp öncesi burada ölçülür).</summary>
    public const int OpenPhasePageSize = 200;

    /// <summary>Faz okumaları paralel — N+1 seri okuma eski darboğazdı; eşzamanlı sayı sunucuyu korur.</summary>
    public const int PhaseReadParallelism = 4;

    /// <summary>Proje (ve opsiyonel job) açık görevlerinin tüm sayfalarını okur.
    /// Sunucu job filtresi case-sensitive olduğundan job burada ordinal-insensitive uygulanır.</summary>
    public static async Task<IReadOnlyList<TaskSummary>> ListOpenTasksAsync(
        this ITaskServerClient client, string project, string? app = null,
        CancellationToken cancellationToken = default)
    {
        var tasks = new List<TaskSummary>();
        int total;
        TaskListPage page;
        do
        {
            page = await client.ListTasksAsync(project: project, app: null, limit: OpenPhasePageSize,
                offset: tasks.Count, openOnly: true, cancellationToken: cancellationToken);
            tasks.AddRange(page.Items);
            total = page.Total;
        } while (page.Items.Count != 0 && tasks.Count < total);

        if (tasks.Count < total)
        {
            const string code = "task.list.window.partial";
            throw ConductorException.Instrument(
                code,
                $"{project}{(app == null ? "" : "/" + app)}: acik task listesi eksik okundu ({tasks.Count}/{total})",
                null, ErrorParams.Of(
                    ("project", project), ("app", app ?? ""), ("read", tasks.Count), ("total", total)));
        }

        return app == null
            ? tasks
            : tasks.Where(t => string.Equals(t.App?.Trim(), app, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Fazları tüm görevlerden bağımsız okur (N+1 burada kalır: faz uçlarında toplu okuma yok),
    /// ama <see cref="PhaseReadParallelism"/> ile — scope'un açık-faz sayımıyla aynı sözleşme.</summary>
    public static Task<IReadOnlyList<PhaseSummary>[]> ListPhasesOfAsync(
        this ITaskServerClient client, IReadOnlyList<int> taskNumbers, CancellationToken cancellationToken = default)
        => ParallelReads.MapAsync(taskNumbers, PhaseReadParallelism,
            (n, ct) => client.ListPhasesAsync(n, ct), cancellationToken);
}
