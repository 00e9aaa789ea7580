/*
 * Overlays per-item read state on a pending view, using a read store and a clock. Annotate
 * reconciles only the sources flagged as read, collects the keys the store reports unread, and
 * returns a copy of the view whose items carry Read flags. MarkRead forwards keys to the store
 * with the current time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriroTec.Conductor.Pending;

/// <summary>
/// Applies read-state to a view.
/// </summary>
public sealed class PendingReadMarks
{
    private readonly IPendingReadStore _store;
    private readonly TimeProvider _time;

    public const int MaxKeys = 500;

    public PendingReadMarks(IPendingReadStore store, TimeProvider time)
    {
        _store = store;
        _time = time;
    }

    /// <summary>
    /// Reconciles each queue that was read and flags the items that have not
    /// been read.
    /// </summary>
    public PendingView Annotate(PendingView view)
    {
        // One instant is taken for the whole pass, so every queue reconciled here is stamped with
        // the same time.
        var at = _time.GetUtcNow();
        var unread = new HashSet<string>(StringComparer.Ordinal);

        foreach (var source in view.Sources.Where(static s => s.Read))
        {
            var items = view.Items.Where(i => i.Kind == source.Kind)
                .Select(i => new PendingReadObservation(i.Key, i.WaitingSince))
                .ToList();
            unread.UnionWith(_store.Reconcile(view.Project, source.Kind, items, at));
        }

        return view with
        {
            Items = view.Items.Select(i => i with { Read = !unread.Contains(i.Key) }).ToArray(),
        };
    }

    public PendingReadMarkResult MarkRead(string project, IReadOnlyCollection<string> keys) =>
        _store.MarkRead(project, keys, _time.GetUtcNow());
}
