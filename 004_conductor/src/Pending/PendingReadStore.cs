/*
 * Contract for the read state of pending items. It reconciles a project's observed items of one
 * kind and returns a key set, and it marks keys as read.
 */
using System.Security.Cryptography;
using Dapper;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Pending;

public interface IPendingReadStore
{
    IReadOnlySet<string> Reconcile(
        string project,
        string kind,
        IReadOnlyCollection<PendingReadObservation> items,
        DateTimeOffset at);

    PendingReadMarkResult MarkRead(string project, IReadOnlyCollection<string> keys, DateTimeOffset at);
}
