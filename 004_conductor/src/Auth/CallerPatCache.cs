/*
 * Caches resolved caller identities per key until an absolute expiry time read from the injected
 * TimeProvider.
 */
using System.Collections.Concurrent;

namespace PriroTec.Conductor.Auth;

/// <summary>A small expiring identity cache keyed by token hash.</summary>
public sealed class CallerPatCache(TimeProvider time)
{
    private readonly ConcurrentDictionary<string, (CallerIdentity Identity, DateTimeOffset ExpiresAt)> entries = new(StringComparer.Ordinal);

    public bool TryGet(string key, out CallerIdentity identity)
    {
        // An expired entry counts as a miss but is left in place; Set removes it later.
        if (entries.TryGetValue(key, out var entry) && entry.ExpiresAt > time.GetUtcNow())
        {
            identity = entry.Identity;
            return true;
        }
        identity = CallerIdentity.Anonymous;
        return false;
    }

    /// <summary>
    /// Each call sweeps out every expired entry, then overwrites any existing entry for the key
    /// with a fresh expiry.
    /// </summary>
    public void Set(string key, CallerIdentity identity, TimeSpan lifetime)
    {
        var now = time.GetUtcNow();
        foreach (var stale in entries)
        {
            var (staleKey, entry) = stale;
            if (entry.ExpiresAt <= now)
                entries.TryRemove(staleKey, out _);
        }
        entries[key] = (identity, now + lifetime);
    }
}
