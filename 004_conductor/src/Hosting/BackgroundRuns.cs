namespace PriroTec.Conductor.Hosting;

/// <summary>
/// Tracks fire-and-forget background runs. Each run receives the host's
/// <see cref="Stopping"/> token; <see cref="DrainAsync"/> waits for the runs
/// still pending.
/// </summary>
public sealed class BackgroundRuns(CancellationToken stopping)
{
    private readonly object gate = new();
    private readonly HashSet<Task> running = [];

    public CancellationToken Stopping { get; } = stopping;
    public int Count { get { lock (gate) return running.Count(t => !t.IsCompleted); } }

    public Task Run(Func<CancellationToken, Task> work)
    {
        var task = Task.Run(() => work(Stopping));
        lock (gate) running.Add(task);
        _ = task.ContinueWith(
            t => { lock (gate) running.Remove(t); },
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return task;
    }

    /// <summary>Waits until no run is pending; failures of the runs don't
    /// propagate, cancelling the wait does.</summary>
    public async Task DrainAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            Task[] pending;
            lock (gate) pending = running.Where(t => !t.IsCompleted).ToArray();
            if (pending.Length == 0) return;
            try { await Task.WhenAll(pending).WaitAsync(cancellationToken); }
            catch when (!cancellationToken.IsCancellationRequested) { }
        }
    }
}

/// <summary>
/// On host stop, waits for the drain owners stage by stage
/// (<see cref="IShutdownDrain.Stage"/>) within the host's shutdown budget; if the
/// budget runs out, logs the owners that did not finish.
/// </summary>
public sealed class ShutdownDrainService(
    IEnumerable<IShutdownDrain> drains,
    ILogger<ShutdownDrainService> logger) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Drains in the same stage start together; the next stage starts once the
        // previous one has finished.
        var stages = drains.GroupBy(d => d.Stage).OrderBy(g => g.Key).Select(g => g.ToList()).ToList();
        for (var s = 0; s < stages.Count; s++)
        {
            var owners = stages[s];
            var pending = owners.Select(d => d.DrainAsync(cancellationToken)).ToList();
            try { await Task.WhenAll(pending); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                var cutOff = owners.Where((_, i) => !pending[i].IsCompletedSuccessfully)
                    .Concat(stages.Skip(s + 1).SelectMany(g => g))
                    .Select(d => d.GetType().Name);
                logger.LogWarning("Arka plan kosumlari host kapanis tavaninda bitmedi: {Owners}", string.Join(", ", cutOff));
                break;
            }
        }
    }
}
