/*
 * Keeps one outbox row per finished build job that has a trigger, so that job's summary can be
 * delivered and the result recorded. Rows are created or renewed by EnqueueSql inside the caller's
 * transaction. Callers read ListPending, then report each item through MarkSent, MarkFailed or
 * MarkRejected. Version ties each report to one enqueue. Status summarises all rows. Timestamps
 * are UTC text from Stamp, so ordering the text also orders by time.
 */
using System.Data;
using System.Globalization;
using PriroTec.Conductor.Persistence;
using Dapper;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>SQLite outbox: enqueueing is a single statement joined to the job's own <c>done</c> write, so it
/// commits or rolls back with it.</summary>
public sealed class SqliteBuildSummaryOutbox : SqliteRepositoryBase, IBuildSummaryOutbox
{
    /// <summary>
    /// The SELECT yields a row only for a done job with a non-null Trigger, so other jobs affect
    /// zero rows. Re-enqueueing bumps Version and clears SentAt, Rejections and DeadLetteredAt,
    /// which makes a sent or dead-lettered row pending again. Attempts and LastError are kept.
    /// Example: a sent row at Version 2 becomes pending at Version 3.
    /// </summary>
    internal const string EnqueueSql = """
        INSERT INTO BuildSummaryOutbox (JobId, Version, EnqueuedAt)
        SELECT Id, 1, @at FROM BuildJobs WHERE Id=@id AND Status='done' AND "Trigger" IS NOT NULL
        ON CONFLICT(JobId) DO UPDATE SET
            Version=BuildSummaryOutbox.Version + 1, EnqueuedAt=excluded.EnqueuedAt, SentAt=NULL,
            Rejections=NULL, DeadLetteredAt=NULL;
        """;

    public SqliteBuildSummaryOutbox(IDbConnectionFactory factory) : base(factory) { }

    public IReadOnlyList<BuildSummaryOutboxItem> ListPending(int limit)
    {
        using var db = Open();
        // Ordering by LastAttemptAt IS NOT NULL puts never-tried rows first, then the oldest
        // attempt; EnqueuedAt breaks ties. A limit of zero or less is raised to 1.
        return db.Query<PendingRow>(
            """
            SELECT JobId, Version, Attempts, LastError FROM BuildSummaryOutbox
            WHERE SentAt IS NULL AND DeadLetteredAt IS NULL
            ORDER BY LastAttemptAt IS NOT NULL, LastAttemptAt, EnqueuedAt
            LIMIT @limit;
            """,
            new { limit = Math.Max(1, limit) })
            .Select(r => new BuildSummaryOutboxItem(r.JobId, r.Version, (int)r.Attempts, r.LastError))
            .ToList();
    }

    public bool MarkSent(string jobId, long version, string status, DateTimeOffset at)
    {
        using var db = Open();
        // True only when exactly one row matched. A re-enqueue since the read changes Version and
        // makes this return false, so an old send cannot mark the newer version sent. A successful
        // send also counts as an attempt.
        return db.Execute(
            """
            UPDATE BuildSummaryOutbox SET SentAt=@at, SentStatus=@status, Attempts=Attempts + 1, LastAttemptAt=@at,
                LastError=NULL
            WHERE JobId=@jobId AND Version=@version AND SentAt IS NULL;
            """,
            new { jobId, version, status, at = Stamp(at) }) == 1;
    }

    public void MarkFailed(string jobId, string error, DateTimeOffset at)
    {
        using var db = Open();
        // No Version or DeadLetteredAt filter: any unsent row for the job is updated, and
        // Rejections and dead-letter state stay as they were.
        db.Execute(
            """
            UPDATE BuildSummaryOutbox SET Attempts=Attempts + 1, LastAttemptAt=@at, LastError=@error
            WHERE JobId=@jobId AND SentAt IS NULL;
            """,
            new { jobId, error, at = Stamp(at) });
    }

    public bool MarkRejected(string jobId, string error, DateTimeOffset at, int maxRejections)
    {
        using var db = Open();
        // RETURNING needs SQLite 3.35+.
        var dead = db.ExecuteScalar<long?>(
            """
            UPDATE BuildSummaryOutbox SET Attempts=Attempts + 1, LastAttemptAt=@at, LastError=@error,
                Rejections=COALESCE(Rejections, 0) + 1,
                DeadLetteredAt=CASE WHEN COALESCE(Rejections, 0) + 1 >= @max THEN @at ELSE NULL END
            WHERE JobId=@jobId AND SentAt IS NULL AND DeadLetteredAt IS NULL
            RETURNING DeadLetteredAt IS NOT NULL;
            """,
            new { jobId, error, at = Stamp(at), max = Math.Max(1, maxRejections) });
        // Null means no row matched, because it was sent, dead-lettered or absent. True only on
        // the rejection that reaches the limit. Example: max 3 with Rejections 2 gives 3 >= 3,
        // which sets DeadLetteredAt and returns 1. A maxRejections of 0 is raised to 1, so the
        // first rejection dead-letters the row.
        return dead == 1;
    }

    public BuildSummaryOutboxStatus Status()
    {
        using var db = Open();
        // COALESCE turns SUM's null on an empty table into 0. Queued includes sent rows. Failing
        // also counts dead-lettered rows, so the counts overlap.
        var row = db.QueryFirst<StatusRow>(
            """
            SELECT
                COUNT(*) AS Queued,
                COALESCE(SUM(CASE WHEN SentAt IS NULL AND DeadLetteredAt IS NULL THEN 1 ELSE 0 END), 0) AS Pending,
                COALESCE(SUM(CASE WHEN SentAt IS NOT NULL THEN 1 ELSE 0 END), 0) AS Sent,
                COALESCE(SUM(CASE WHEN SentAt IS NULL AND LastError IS NOT NULL THEN 1 ELSE 0 END), 0) AS Failing,
                COALESCE(SUM(CASE WHEN SentAt IS NULL AND DeadLetteredAt IS NOT NULL THEN 1 ELSE 0 END), 0) AS DeadLettered,
                (SELECT LastError FROM BuildSummaryOutbox WHERE SentAt IS NULL AND LastError IS NOT NULL
                 ORDER BY LastAttemptAt DESC LIMIT 1) AS LastError
            FROM BuildSummaryOutbox;
            """);
        return new BuildSummaryOutboxStatus((int)row.Queued, (int)row.Pending, (int)row.Sent,
            (int)row.Failing, (int)row.DeadLettered, row.LastError);
    }

    /// <summary>
    /// Converts to UTC before formatting, so different offsets give comparable text.
    /// </summary>
    private static string Stamp(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    private sealed class PendingRow
    {
        public string JobId { get; init; } = "";
        public long Version { get; init; }
        /// <summary>
        /// Declared as long because SQLite integers come back as 64-bit; ListPending narrows it to
        /// int.
        /// </summary>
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
        public string? LastError { get; init; }
    }
}

/// <summary>Transaction-scoped enqueue for <see cref="BuildJobRunner"/>; returns affected rows so the caller can
/// tell whether the job qualified.</summary>
internal static class BuildSummaryOutbox
{
    /// <summary>Trigger-only: a triggerless job is skipped at query time.</summary>
    public static int Enqueue(IDbConnection db, string jobId, DateTimeOffset at, IDbTransaction? tx)
        => db.Execute(SqliteBuildSummaryOutbox.EnqueueSql, new { id = jobId, at = at.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) }, tx);
}
