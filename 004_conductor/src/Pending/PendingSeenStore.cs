/*
 * Tracks seen keys per project: it reads the key set, or replaces the keys of one kind.
 */
using System.Security.Cryptography;
using Dapper;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Pending;

public interface IPendingSeenStore
{
    IReadOnlySet<string> Keys(string project);

    void Replace(string project, string kind, IReadOnlyCollection<string> keys, DateTimeOffset at);
}
