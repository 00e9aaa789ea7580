using System.Data;
using System.Globalization;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Persistence;
using Dapper;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>One outbox row ready for delivery, in queue order.</summary>
/// <param name="DispatchId">Which turn closed.</param>
/// <param name="Version">Regeneration version being delivered — delivery must carry this and
/// only ever marks *this* row.</param>
/// <param name="Attempts">Delivery attempts so far.</param>
/// <param name="LastError">Why the previous attempt failed, when it did.</param>
public sealed record TurnSummaryOutboxItem(string DispatchId, long Version, int Attempts, string? LastError);

/// <summary>What a backfill found and queued. <paramref name="Enqueued"/> counts rows newly
/// eligible; rows already sent or already queued are untouched, so the command is idempotent.</summary>
/// <param name="Keyless">Closed turns without a key that were not queued before this backfill.</param>
/// <param name="ClosedTurns">Total closed turns, for the operator's progress line.</param>
/// <param name="OpenTurns">Turns not yet closed — reported so an operator sees what is waiting
/// on closure rather than wondering why the queue is short.</param>
public sealed record TurnSummaryBackfillReport(int Enqueued, int Keyless, int ClosedTurns, int OpenTurns);

/// <summary>Queue state for the operator's status view. Read-only; never touches the network or
/// the keys, so `conductor summaries status` works on a machine with no push configured.</summary>
public sealed record TurnSummaryOutboxStatus(
    int ClosedTurns,
    int OpenTurns,
    int Queued,
    int Pending,
    int Sent,
    int Failing,
    int Keyless,
    string? LastError,
    int DeadLettered = 0);

/// <summary>Post-commit hook: when a buildtest job finishes, every turn it covers may now carry
/// coverage, so the enqueue is re-derived on the same transaction.</summary>
public sealed class TurnSummaryBuildFinishedHook : IBuildFinishedHook
{
    public void OnFinished(IDbConnection connection, BuildJobRecord record, DateTimeOffset at, IDbTransaction? transaction)
        => SqliteTurnSummaryOutbox.EnqueueForFinishedBuild(connection, record, at, transaction);
}

/// <summary>SQLite durable queue of closed-turn summaries awaiting delivery, and its delivery
/// bookkeeping. A row exists once a turn has closed; enqueueing the same turn again bumps its
/// version and resets its delivery state.
/// Transactional use: <see cref="SqliteTurnSummaryOutbox.EnqueueForFinishedBuild"/> runs on the
/// caller's connection and transaction; standalone uses open their own.</summary>
public sealed class SqliteTurnSummaryOutbox : SqliteRepositoryBase, ITurnSummaryOutbox
{
    /// <summary>Queue one closed turn, or bump its version when it is already queued (that is
    /// what makes the same row deliver a second, richer summary). @id addresses a turn by
    /// TurnId or, failing that, by DispatchId. A re-enqueue clears the sent, rejection and
    /// dead-letter state.</summary>
    internal const string EnqueueSql = """
        INSERT INTO TurnSummaryOutbox (DispatchId, Version, EnqueuedAt)
        SELECT DispatchId, 1, @at FROM TurnLedger
        WHERE DispatchId=(SELECT DispatchId FROM TurnLedger WHERE TurnId=@id OR DispatchId=@id
                          ORDER BY CASE WHEN TurnId=@id THEN 0 ELSE 1 END LIMIT 1)
          AND ClosedAt IS NOT NULL
        ON CONFLICT(DispatchId) DO UPDATE SET
            Version=TurnSummaryOutbox.Version + 1, EnqueuedAt=excluded.EnqueuedAt, SentAt=NULL,
            Rejections=NULL, DeadLetteredAt=NULL;
        """;

    /// <summary>Oldest unsent rows first; rows that failed before wait behind fresh work so one
    /// poison turn cannot starve the head of the queue — failing rows keep going to the back.
    /// Dead-lettered rows are excluded: retrying them every cycle would push good rows behind
    /// known-bad ones.</summary>
    internal const string ListPendingSql = """
        SELECT DispatchId, Version, Attempts, LastError FROM TurnSummaryOutbox
        WHERE SentAt IS NULL AND DeadLetteredAt IS NULL
        ORDER BY LastAttemptAt IS NOT NULL, LastAttemptAt, EnqueuedAt
        LIMIT @limit;
        """;

    public SqliteTurnSummaryOutbox(IDbConnectionFactory factory)
        : base(factory) { }

    /// <summary>Called from <see cref="TurnSummaryBuildFinishedHook"/> on the build engine's
    /// connection. Finding the turns a finished build covers needs BuildJobRequests (the
    /// "requested" kind is stored there, not on the ledger row), so this derives the set in SQL
    /// and decides per candidate with <see cref="TurnSummaryComposer.Covers"/>.</summary>
    public static int EnqueueForFinishedBuild(IDbConnection db, BuildJobRecord job, DateTimeOffset at, IDbTransaction? tx = null)
    {
        if (job.Kind != BuildMeasurementKind.Normal)
        {
            return 0;
        }
        var candidates = db.Query<CoverRow>(
            """
            SELECT t.DispatchId, t.BuildJobId,
                   EXISTS(SELECT 1 FROM BuildJobRequests r WHERE r.JobId=@Id AND r.DispatchId=t.DispatchId) AS Requested
            FROM TurnLedger t
            WHERE t.ClosedAt IS NOT NULL
              AND (t.BuildJobId=@Id OR t.DispatchId=@DispatchId
                   OR t.DispatchId IN (SELECT DispatchId FROM BuildJobRequests WHERE JobId=@Id));
            """,
            new { job.Id, job.Request.DispatchId },
            transaction: tx);
        var queued = 0;
        foreach (var row in candidates)
        {
            if (!TurnSummaryComposer.Covers(row.DispatchId, row.BuildJobId, job, row.Requested != 0))
            {
                continue;
            }
            queued += db.Execute(EnqueueSql, new { id = row.DispatchId, at = Stamp(at) }, tx);
        }
        return queued;
    }

    public IReadOnlyList<TurnSummaryOutboxItem> ListPending(int limit)
    {
        using var db = Open();
        return db.Query<PendingRow>(ListPendingSql, new { limit = Math.Max(1, limit) })
            .Select(r => new TurnSummaryOutboxItem(r.DispatchId, r.Version, (int)r.Attempts, r.LastError))
            .ToList();
    }

    /// <returns>Whether this row was the one marked — false means the item changed version (the
    /// same turn was enqueued again mid-delivery), so the *newer* row is still pending.</returns>
    public bool MarkSent(string dispatchId, long version, string status, DateTimeOffset at)
    {
        using var db = Open();
        var changed = db.Execute(
            """
            UPDATE TurnSummaryOutbox SET SentAt=@at, SentStatus=@status, Attempts=Attempts + 1, LastAttemptAt=@at,
                LastError=NULL
            WHERE DispatchId=@dispatchId AND Version=@version AND SentAt IS NULL;
            """,
            new { dispatchId, version, status, at = Stamp(at) });
        return changed == 1;
    }

    public void MarkFailed(string dispatchId, string error, DateTimeOffset at)
    {
        using var db = Open();
        db.Execute(
            """
            UPDATE TurnSummaryOutbox SET Attempts=Attempts + 1, LastAttemptAt=@at, LastError=@error
            WHERE DispatchId=@dispatchId AND SentAt IS NULL;
            """,
            new { dispatchId, error, at = Stamp(at) });
    }

    /// <summary>Record one item-level rejection and dead-letter the row at the threshold. The
    /// bookkeeping is per DispatchId — not per version — and a re-enqueue starts the count over
    /// via <see cref="EnqueueSql"/>.</summary>
    public bool MarkRejected(string dispatchId, string error, DateTimeOffset at, int maxRejections)
    {
        using var db = Open();
        var deadLettered = db.ExecuteScalar<long?>(
            """
            UPDATE TurnSummaryOutbox SET Attempts=Attempts + 1, LastAttemptAt=@at, LastError=@error,
                Rejections=COALESCE(Rejections, 0) + 1,
                DeadLetteredAt=CASE WHEN COALESCE(Rejections, 0) + 1 >= @max THEN @at ELSE NULL END
            WHERE DispatchId=@dispatchId AND SentAt IS NULL AND DeadLetteredAt IS NULL
            RETURNING DeadLetteredAt IS NOT NULL;
            """,
            new { dispatchId, error, at = Stamp(at), max = Math.Max(1, maxRejections) });
        return deadLettered == 1;
    }

    /// <summary>Queue every closed turn with no outbox row yet. Idempotent: turns that already
    /// have a row are simply skipped, so re-running leaves queued and sent rows untouched.</summary>
    public TurnSummaryBackfillReport EnqueueClosed(DateTimeOffset at) => InTransaction(
        (db, tx) =>
        {
            var keyless = db.ExecuteScalar<long>(
                """
                SELECT COUNT(*) FROM TurnLedger t
                WHERE t.ClosedAt IS NOT NULL AND t.KeyId IS NULL
                  AND NOT EXISTS (SELECT 1 FROM TurnSummaryOutbox o WHERE o.DispatchId=t.DispatchId);
                """,
                transaction: tx);
            var enqueued = db.Execute(
                """
                INSERT INTO TurnSummaryOutbox (DispatchId, Version, EnqueuedAt)
                SELECT DispatchId, 1, @at FROM TurnLedger WHERE ClosedAt IS NOT NULL
                ON CONFLICT(DispatchId) DO NOTHING;
                """,
                new { at = Stamp(at) },
                tx);
            var (closed, open) = CountTurns(db, tx);
            return new TurnSummaryBackfillReport(enqueued, (int)keyless, closed, open);
        });

    public TurnSummaryOutboxStatus Status()
    {
        using var db = Open();
        var row = db.QueryFirst<StatusRow>(
            """
            SELECT
                COUNT(*) AS Queued,
                COALESCE(SUM(CASE WHEN SentAt IS NULL AND DeadLetteredAt IS NULL THEN 1 ELSE 0 END), 0) AS Pending,
                COALESCE(SUM(CASE WHEN SentAt IS NOT NULL THEN 1 ELSE 0 END), 0) AS Sent,
                COALESCE(SUM(CASE WHEN SentAt IS NULL AND LastError IS NOT NULL THEN 1 ELSE 0 END), 0) AS Failing,
                COALESCE(SUM(CASE WHEN SentAt IS NULL AND DeadLetteredAt IS NOT NULL THEN 1 ELSE 0 END), 0) AS DeadLettered,
                (SELECT LastError FROM TurnSummaryOutbox WHERE SentAt IS NULL AND LastError IS NOT NULL
                 ORDER BY LastAttemptAt DESC LIMIT 1) AS LastError,
                (SELECT COUNT(*) FROM TurnLedger WHERE ClosedAt IS NOT NULL AND KeyId IS NULL) AS Keyless
            FROM TurnSummaryOutbox;
            """);
        var (closed, open) = CountTurns(db, null);
        return new TurnSummaryOutboxStatus(
            closed,
            open,
            (int)row.Queued,
            (int)row.Pending,
            (int)row.Sent,
            (int)row.Failing,
            (int)row.Keyless,
            row.LastError,
            (int)row.DeadLettered);
    }

    private static (int Closed, int Open) CountTurns(IDbConnection db, IDbTransaction? tx)
    {
        var counts = db.QueryFirst<TurnCountRow>(
            """
            SELECT COALESCE(SUM(CASE WHEN ClosedAt IS NOT NULL THEN 1 ELSE 0 END), 0) AS Closed,
                   COALESCE(SUM(CASE WHEN ClosedAt IS NULL THEN 1 ELSE 0 END), 0) AS Open
            FROM TurnLedger;
            """,
            transaction: tx);
        return ((int)counts.Closed, (int)counts.Open);
    }

    private static string Stamp(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    private sealed class PendingRow
    {
        public string DispatchId { get; init; } = "";
        public long Version { get; init; }
        public long Attempts { get; init; }
        public string? LastError { get; init; }
    }

    private sealed class StatusRow
    {
        public long Queued { get; init; }
        public long Pending { get; init; }
        public long Sent { get; init; }
        public long Failing { get; init; }
        public long DeadLettered { get; init; }
        public long Keyless { get; init; }
        public string? LastError { get; init; }
    }

    private sealed class CoverRow
    {
        public string DispatchId { get; init; } = "";
        public string? BuildJobId { get; init; }
        public long Requested { get; init; }
    }

    private sealed class TurnCountRow
    {
        public long Closed { get; init; }
        public long Open { get; init; }
    }
}
