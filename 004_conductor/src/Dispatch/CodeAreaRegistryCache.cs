using PriroTec.Conductor.AppPaths;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// The project's profiler-identity list, read ONCE and
/// reused for <see cref="Lifetime"/>. Without it every lane read and every
/// dispatched launch would call identity itself; with it they all read the
/// same snapshot, so the doctor, the roster, and a launch's guard can never
/// disagree because one of them reread the registry. Only a SUCCESSFUL list
/// is stored — an unreadable registry is retried, since a transient miss
/// must not be remembered as truth. Shared through the
/// <see cref="CodeAreaRegistryReader"/>, so the snapshot is used by the
/// roster, the doctor, the ledger guard, and a dispatched launch alike — never
/// each rereading identity for itself.
/// </summary>
public sealed class CodeAreaRegistryCache
{
    /// <summary>How long the registry snapshot stays reusable.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(60);

    private readonly System.Threading.Lock gate = new();
    private (IdentityProjectList List, DateTimeOffset At)? last;

    /// <summary>The stored snapshot while still fresh, else null.</summary>
    internal IdentityProjectList? Fresh(DateTimeOffset now)
    {
        using var _ = gate.EnterScope();
        return last is { } l && now - l.At < Lifetime ? l.List : null;
    }

    internal void Store(IdentityProjectList list, DateTimeOffset at)
    {
        using var _ = gate.EnterScope();
        last = (list, at);
    }
}
