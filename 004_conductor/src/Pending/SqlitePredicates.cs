/*
 * Persists read and seen state for pending items in SQLite, one row per project, kind and item
 * key. The read store's Reconcile runs in a transaction. The first call for a queue writes a
 * baseline and stores all current items as read. Later calls delete or mark vanished rows, insert
 * new items as unread, and keep or clear earlier reads, returning the unread keys. MarkRead stamps
 * ReadAt by key across kinds. The seen store records first-sighting times per kind with the same
 * gone-item rule, and Keys lists a project's seen keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Pending;

public sealed class SqlitePendingReadStore : SqliteRepositoryBase, IPendingReadStore
{
    public SqlitePendingReadStore(IDbConnectionFactory factory) : base(factory)
    {
    }

    public IReadOnlySet<string> Reconcile(
        string project,
        string kind,
        IReadOnlyCollection<PendingReadObservation> items,
        DateTimeOffset at) => InTransaction((db, tx) =>
        {
            var stamp = PendingStamp.Format(at);
            // Duplicate keys collapse to one entry holding the latest WaitingSince; nulls are
            // skipped by Max. For example, key A observed with 09:00 and 10:00 maps to 10:00, and
            // a key seen only with null maps to null.
            var current = items
                .GroupBy(static i => i.Key, StringComparer.Ordinal)
                .ToDictionary(
                    static g => g.Key,
                    static g => g.Max(i => i.WaitingSince),
                    StringComparer.Ordinal);

            // The first reconciliation of a queue records a baseline and marks
            // everything already present as read.
            var baseline = db.ExecuteScalar<string?>(
                    "SELECT StartedAt FROM PendingReadBaselines WHERE Project=@Project AND Kind=@Kind;",
                    new { Project = project, Kind = kind }, tx);
            if (baseline is null)
            {
                db.Execute(
                    "INSERT INTO PendingReadBaselines (Project, Kind, StartedAt) VALUES (@Project, @Kind, @At);",
                    new { Project = project, Kind = kind, At = stamp },
                    tx);
                // Passing the stamp as readAt stores every item already present as read, so a
                // newly tracked queue does not report its whole backlog as unread; the empty set
                // returned reflects that.
                foreach (var (key, since) in current)
                    Upsert(db, tx, project, kind, key, since, stamp);
                return new HashSet<string>(StringComparer.Ordinal);
            }

            var previous = db.Query<Row>(
                    "SELECT ItemKey, WaitingSince, ReadAt, GoneAt FROM PendingReads WHERE Project=@Project AND Kind=@Kind;",
                    new { Project = project, Kind = kind }, tx)
                .ToDictionary(static r => r.ItemKey, StringComparer.Ordinal);

            // For kinds kept when gone, a vanished row survives until PendingStamp.Expired reports
            // its GoneAt too old. Rows of other kinds are deleted as soon as they are missing.
            var keepWhenGone = PendingKinds.KeptWhenGone(kind);
            foreach (var row in previous.Values.Where(r => !current.ContainsKey(r.ItemKey)))
            {
                if (keepWhenGone && !PendingStamp.Expired(row.GoneAt, at))
                {
                    // Stamped once per disappearance: the stamp is the moment the
                    // item was first observed to be gone.
                    if (row.GoneAt is null)
                        db.Execute(
                            "UPDATE PendingReads SET GoneAt=@At WHERE Project=@Project AND Kind=@Kind AND ItemKey=@Key;",
                            new { Project = project, Kind = kind, Key = row.ItemKey, At = stamp },
                            tx);
                    continue;
                }

                // Deleting the row discards its read mark, so if the key appears again it is
                // inserted fresh and reported unread.
                db.Execute(
                    "DELETE FROM PendingReads WHERE Project=@Project AND Kind=@Kind AND ItemKey=@Key;",
                    new { Project = project, Kind = kind, Key = row.ItemKey },
                    tx);
            }

            var unread = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (key, since) in current)
            {
                // A key with no stored row is a new arrival: it is stored with a null ReadAt and
                // reported unread.
                if (!previous.TryGetValue(key, out var row))
                {
                    Upsert(db, tx, project, kind, key, since, readAt: null);
                    unread.Add(key);
                    continue;
                }

                // A queue whose wait start marks re-entry counts each wait: a
                // later WaitingSince means the item has returned to the queue, so
                // its previous read no longer applies.
                //
                // The comparison is made in time, not in the stamp's bytes: the
                // same instant can arrive as "Z" from one producer and as "+00:00"
                // from another.
                var reborn = PendingKinds.WaitStartMarksReentry(kind)
                             && since is { } observedSince
                             && PendingStamp.Parse(row.WaitingSince) is { } storedSince
                             && observedSince > storedSince;
                // A kept-when-gone item that reappears reaches this point with its old row, so its
                // earlier ReadAt carries over unless reborn. For example, with a stored wait start
                // of 10:00 and an observed one of 11:00 in a re-entry kind, readAt becomes null
                // and the key is unread.
                var readAt = reborn ? null : row.ReadAt;
                // When the producer sends no WaitingSince, the stored value is parsed back so the
                // row keeps its last known wait start. Upsert also clears GoneAt here.
                Upsert(db, tx, project, kind, key, since ?? PendingStamp.Parse(row.WaitingSince), readAt);
                if (readAt is null)
                    unread.Add(key);
            }

            return unread;
        });

    public PendingReadMarkResult MarkRead(string project, IReadOnlyCollection<string> keys, DateTimeOffset at) =>
        InTransaction((db, tx) =>
        {
            var missing = new List<string>();
            var marked = 0;
            // Distinct keeps one key from being counted twice. COALESCE preserves the first
            // ReadAt, so re-marking a row that is already read still counts as marked but leaves
            // its time unchanged.
            foreach (var key in keys.Distinct(StringComparer.Ordinal))
            {
                // Keyed on the key alone, so every kind holding it is marked.
                var affected = db.Execute(
                    "UPDATE PendingReads SET ReadAt=COALESCE(ReadAt, @At) WHERE Project=@Project AND ItemKey=@Key;",
                    new { Project = project, Key = key, At = PendingStamp.Format(at) },
                    tx);
                // A key with no row in any kind of the project is reported missing. A key held by
                // several kinds adds only one to marked.
                if (affected is 0)
                    missing.Add(key);
                else
                    marked += 1;
            }
            return new PendingReadMarkResult(project, marked, missing);
        });

    /// <summary>
    /// Inserts or overwrites the row for project, kind and key. On conflict WaitingSince and ReadAt
    /// are replaced outright and GoneAt is reset to NULL, so a caller must pass the ReadAt it wants
    /// kept.
    /// </summary>
    private static void Upsert(
        System.Data.IDbConnection db,
        System.Data.IDbTransaction tx,
        string project,
        string kind,
        string key,
        DateTimeOffset? since,
        string? readAt)
    {
        db.Execute(
            """
            INSERT INTO PendingReads (Project, Kind, ItemKey, WaitingSince, ReadAt, GoneAt)
            VALUES (@Project, @Kind, @Key, @Since, @ReadAt, NULL)
            ON CONFLICT (Project, Kind, ItemKey) DO UPDATE SET
                WaitingSince = excluded.WaitingSince, ReadAt = excluded.ReadAt, GoneAt = NULL;
            """,
            new
            {
                Project = project,
                Kind = kind,
                Key = key,
                Since = since is { } at ? PendingStamp.Format(at) : null,
                ReadAt = readAt,
            },
            tx);
    }

    private sealed record Row(string ItemKey, string? WaitingSince, string? ReadAt, string? GoneAt);
}

public sealed class SqlitePendingSeenStore : SqliteRepositoryBase, IPendingSeenStore
{
    public SqlitePendingSeenStore(IDbConnectionFactory factory) : base(factory)
    {
    }

    /// <summary>
    /// Returns keys across every kind of the project as one ordinal set, so a key present under
    /// several kinds appears once. Rows marked gone but not yet deleted are included.
    /// </summary>
    public IReadOnlySet<string> Keys(string project)
    {
        using var db = Open();
        return db.Query<string>(
                "SELECT ItemKey FROM PendingSeen WHERE Project=@Project;",
                new { Project = project })
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Makes the stored seen set for one kind follow the given keys, using the same keep-or-delete
    /// rule for vanished items as the read store.
    /// </summary>
    public void Replace(string project, string kind, IReadOnlyCollection<string> keys, DateTimeOffset at)
    {
        InTransaction((db, tx) =>
        {
            var existing = db.Query<(string ItemKey, string? GoneAt)>(
                    "SELECT ItemKey, GoneAt FROM PendingSeen WHERE Project=@Project AND Kind=@Kind;",
                    new { Project = project, Kind = kind }, tx)
                .ToDictionary(static r => r.ItemKey, static r => r.GoneAt, StringComparer.Ordinal);
            var current = keys.ToHashSet(StringComparer.Ordinal);
            var stamp = PendingStamp.Format(at);
            var keepWhenGone = PendingKinds.KeptWhenGone(kind);

            // Vanished keys of kept kinds are stamped gone once and kept until expired; all other
            // vanished keys are deleted, and a later return then counts as a new sighting.
            foreach (var (key, goneAt) in existing.Where(e => !current.Contains(e.Key)))
            {
                if (keepWhenGone && !PendingStamp.Expired(goneAt, at))
                {
                    if (goneAt is null)
                        db.Execute(
                            "UPDATE PendingSeen SET GoneAt=@At WHERE Project=@Project AND Kind=@Kind AND ItemKey=@Key;",
                            new { Project = project, Kind = kind, Key = key, At = stamp },
                            tx);
                    continue;
                }

                db.Execute(
                    "DELETE FROM PendingSeen WHERE Project=@Project AND Kind=@Kind AND ItemKey=@Key;",
                    new { Project = project, Kind = kind, Key = key },
                    tx);
            }

            // First sighting records a timestamp. A sighting that returns after
            // an absence only clears the absence: SeenAt must keep meaning "when
            // this instance was first observed", so re-firing each time an item
            // happens to drop off the recent window would turn the hook queue
            // into "everything Conductor has just noticed".
            foreach (var key in current)
            {
                // Only keys with no row at all get an insert; a row marked gone keeps its original
                // SeenAt.
                if (!existing.TryGetValue(key, out var goneAt))
                {
                    db.Execute(
                        "INSERT INTO PendingSeen (Project, Kind, ItemKey, SeenAt) VALUES (@Project, @Kind, @Key, @At);",
                        new { Project = project, Kind = kind, Key = key, At = stamp },
                        tx);
                    continue;
                }

                // A returning key only has its absence cleared; rows that were never gone are left
                // untouched.
                if (goneAt is not null)
                    db.Execute(
                        "UPDATE PendingSeen SET GoneAt=NULL WHERE Project=@Project AND Kind=@Kind AND ItemKey=@Key;",
                        new { Project = project, Kind = kind, Key = key },
                        tx);
            }
        });
    }
}
