using System.Threading;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// One exclusion gate per path key, owned by a single process. Two locks are serialized on one gate
/// exactly when their keys match; distinct keys never serialize. The held set travels in the ambient
/// context, so work started under a hold and awaited before it returns still counts as holding.
/// </summary>
public abstract class KeyedPathLock
{
    private readonly object gate = new();
    private readonly Dictionary<string, Slot> slots = new(StringComparer.OrdinalIgnoreCase);
    private readonly AsyncLocal<Hold?> ambient = new();

    /// <summary>Waits for the gate of the path's key and returns the lease that frees it.</summary>
    public async Task<IDisposable> AcquireAsync(string path, CancellationToken ct = default)
    {
        var key = KeyOf(path);
        Slot slot;
        lock (gate)
        {
            if (!slots.TryGetValue(key, out slot!))
                slots[key] = slot = new Slot();
            slot.Users++;
        }

        try
        {
            await slot.Semaphore.WaitAsync(ct);
        }
        catch
        {
            Leave(key, slot, held: false);
            throw;
        }

        return new Lease(this, key, slot);
    }

    public async Task<T> RunAsync<T>(string path, Func<Task<T>> work, CancellationToken ct = default)
    {
        var key = KeyOf(path);
        if (Holds(key))
            return await work();

        using var lease = await AcquireAsync(key, ct);
        var hold = new Hold(key, ambient.Value);
        ambient.Value = hold;
        try
        {
            return await work();
        }
        finally
        {
            /* Work that started under this hold and survived past the return -- a discarded
             * continuation of an IAsyncEnumerable iterator driven through Task.Run, an unawaited
             * task -- must not keep being "held": that grant sits before a real acquire, which
             * would then return without ever taking the gate. */
            hold.Released = true;
            ambient.Value = hold.Outer;
        }
    }

    public Task RunAsync(string path, Func<Task> work, CancellationToken ct = default) =>
        RunAsync(path, async () =>
        {
            await work();
            return (object?)null;
        }, ct);

    public bool Holds(string path)
    {
        var key = TurnWorktreeKey.Normalize(path);
        for (var hold = ambient.Value; hold is not null; hold = hold.Outer)
        {
            if (!hold.Released && string.Equals(hold.Key, key, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>Number of keys that have an acquirer or a holder right now; a key drops out once it drains idle.</summary>
    public int ActiveKeys
    {
        get { lock (gate) return slots.Count; }
    }

    private static string KeyOf(string path)
    {
        var key = TurnWorktreeKey.Normalize(path);
        if (key.Length == 0)
            throw new ArgumentException(PriroTec.Conductor.Messages.ConductorMessages.Text("turn.lock.path.empty"), nameof(path));
        return key;
    }

    private void Leave(string key, Slot slot, bool held)
    {
        lock (gate)
        {
            if (held)
                slot.Semaphore.Release();
            if (--slot.Users == 0)
                slots.Remove(key);
        }
    }

    private sealed class Slot
    {
        public SemaphoreSlim Semaphore { get; } = new(1, 1);
        public int Users;
    }

    private sealed class Hold(string key, Hold? outer)
    {
        public string Key { get; } = key;
        public Hold? Outer { get; } = outer;
        public volatile bool Released;
    }

    private sealed class Lease(KeyedPathLock owner, string key, Slot slot) : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0)
                owner.Leave(key, slot, held: true);
        }
    }
}
