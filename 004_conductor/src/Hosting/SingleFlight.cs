namespace PriroTec.Conductor.Hosting;

/// <summary>Coalesces concurrent triggers into a single execution: while one is
/// running, further triggers join it and share its outcome
/// (<typeparamref name="T"/>); once it has completed, the next trigger starts a
/// new one.</summary>
public sealed class SingleFlight<T>
{
    private readonly object gate = new();
    private Task<T>? running;

    /// <summary>Is there an execution underway right now?</summary>
    public bool Running
    {
        get { lock (gate) { var t = running; return t is not null && !t.IsCompleted; } }
    }

    /// <summary>Returns the running execution if there is one; otherwise calls
    /// <paramref name="start"/> to start a new execution and returns it.</summary>
    public Task<T> JoinOrStart(Func<Task<T>> start, CancellationToken cancellationToken)
    {
        Task<T> task;
        lock (gate)
        {
            var current = running;
            if (current is null || current.IsCompleted) running = start();
            task = running!;
        }
        return task.WaitAsync(cancellationToken);
    }

    /// <summary>Waits for the current execution(s) to finish; returns when none are
    /// running. Does not start a new execution — callers waiting via
    /// <see cref="JoinOrStart"/> see their own result from it. Cancellation stops
    /// the wait, not the execution.</summary>
    public async Task DrainAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            Task<T>? current;
            lock (gate) current = running;
            if (current is null || current.IsCompleted) return;
            try { await current.WaitAsync(cancellationToken); }
            catch when (!cancellationToken.IsCancellationRequested) { /* result belongs to the caller awaiting it */ }
        }
    }
}
