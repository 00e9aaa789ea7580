/*
 * Keeps per-file transcript scan state in SessionTranscripts and runs a per-session send outbox in
 * SessionCostOutbox. Enqueueing a session bumps its Version and clears its sent, rejection and
 * dead-letter state, so the row becomes pending again. A sender reads ListPending and then reports
 * each result through MarkSent, MarkParked, MarkFailed or MarkRejected. MarkSent only completes a
 * row whose Version is still the one that was read, so a re-enqueue during a send keeps the row
 * pending. EnqueueStale re-queues sent rows whose recorded inputs no longer match, and Status
 * aggregates counts. Times are stored as UTC round-trip strings and structured values as
 * web-default JSON.
 */
using System.Globalization;
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Persistence;
using Dapper;

namespace PriroTec.Conductor.Dispatch.SessionCosts;

/// <summary>
/// Dapper storage for scanned session transcripts and the session cost outbox.
/// </summary>
public sealed class SqliteSessionCostStore(IDbConnectionFactory factory)
    : SqliteRepositoryBase(factory), ISessionCostStore
{
    /// <summary>
    /// Dapper maps these columns to Row by name. ScannedAt is written by SaveTranscript but never
    /// read back.
    /// </summary>
    private const string Columns =
        "Path, SessionId, Kind, Length, ModifiedAt, Position, Usage, RecentIds, Cwd, FirstActivityAt, LastActivityAt, Undated";

    /// <summary>
    /// A first enqueue inserts Version 1. Later ones raise it, for example from 3 to 4, and reset
    /// SentAt, Rejections and DeadLetteredAt. That returns the row to ListPending and gives a
    /// dead-lettered session a fresh rejection budget. Attempts and LastError are left as they are.
    /// </summary>
    internal const string EnqueueSql = """
        INSERT INTO SessionCostOutbox (SessionId, Version, EnqueuedAt) VALUES (@id, 1, @at)
        ON CONFLICT(SessionId) DO UPDATE SET
            Version=SessionCostOutbox.Version + 1, EnqueuedAt=excluded.EnqueuedAt, SentAt=NULL,
            Rejections=NULL, DeadLetteredAt=NULL;
        """;

    public IReadOnlyDictionary<string, SessionTranscriptState> ListTranscripts()
    {
        using var db = Open();
        // Keyed by Path with ordinal comparison. Path is the upsert conflict key, so each path
        // appears once.
        return db.Query<Row>($"SELECT {Columns} FROM SessionTranscripts;")
            .Select(r => r.ToState())
            .ToDictionary(s => s.Path, StringComparer.Ordinal);
    }

    /// <summary>Every file of one session, ordered by path.
    /// Empty for a session the scanner never read.</summary>
    public IReadOnlyList<SessionTranscriptState> ListSessionTranscripts(string sessionId)
    {
        using var db = Open();
        return db.Query<Row>(
            $"SELECT {Columns} FROM SessionTranscripts WHERE SessionId=@sessionId ORDER BY Path;",
            new { sessionId }).Select(r => r.ToState()).ToList();
    }

    public void SaveTranscript(SessionTranscriptState state, bool enqueue, DateTimeOffset at)
    {
        // The transcript upsert and the enqueue share one transaction, so scan progress and the
        // outbox entry are committed together.
        InTransaction((db, tx) =>
        {
            // Upsert keyed by Path. A later scan of the same file replaces every column, including
            // SessionId.
            db.Execute("""
                INSERT INTO SessionTranscripts (Path, SessionId, Kind, Length, ModifiedAt, Position, Usage, RecentIds, Cwd, FirstActivityAt, LastActivityAt, Undated, ScannedAt)
                VALUES (@Path, @SessionId, @Kind, @Length, @ModifiedAt, @Position, @Usage, @RecentIds, @Cwd,
                        @FirstActivityAt, @LastActivityAt, @Undated, @ScannedAt)
                ON CONFLICT(Path) DO UPDATE SET
                    SessionId=excluded.SessionId, Kind=excluded.Kind, Length=excluded.Length,
                    ModifiedAt=excluded.ModifiedAt, Position=excluded.Position, Usage=excluded.Usage,
                    RecentIds=excluded.RecentIds, Cwd=excluded.Cwd, FirstActivityAt=excluded.FirstActivityAt,
                    LastActivityAt=excluded.LastActivityAt, Undated=excluded.Undated, ScannedAt=excluded.ScannedAt;
                """, new
            {
                state.Path,
                state.SessionId,
                state.Kind,
                state.Length,
                ModifiedAt = Stamp(state.ModifiedAt),
                Position = JsonSerializer.Serialize(state.Position, Json),
                Usage = JsonSerializer.Serialize(state.Usage, Json),
                RecentIds = JsonSerializer.Serialize(state.RecentIds, Json),
                state.Cwd,
                FirstActivityAt = state.FirstActivityAt is { } first ? Stamp(first) : null,
                LastActivityAt = state.LastActivityAt is { } last ? Stamp(last) : null,
                Undated = JsonSerializer.Serialize(state.Undated, Json),
                ScannedAt = Stamp(at),
            }, tx);
            if (enqueue)
            {
                db.Execute(EnqueueSql, new { id = state.SessionId, at = Stamp(at) }, tx);
            }
        });
    }

    /// <summary>
    /// Enqueues sent sessions whose sent derivation no longer matches the current turn sets
    /// or folders, and returns how many were enqueued.
    /// </summary>
    public int EnqueueStale(TurnSessionSets sets, string folders, DateTimeOffset at)
    {
        using var db = Open();
        // Candidates are sent rows that either still carry a project or ended with an unscoped
        // status. Withdrawn rows with a cleared project and other statuses are not revisited.
        var sent = db.Query<(string id, long? turns, string folders)>("""
            SELECT SessionId, SentTurnsDriven, SentFolders FROM SessionCostOutbox
            WHERE SentAt IS NOT NULL AND (SentProject IS NOT NULL OR substr(SentStatus, 1, @n) = @prefix);
            """, new { n = SessionCostOutcomes.UnscopedPrefix.Length, prefix = SessionCostOutcomes.UnscopedPrefix })
            .Where(s => sets.TurnSessions.Contains(s.id) ||
                (sets.CoordinatorTurns.TryGetValue(s.id, out var driven) ? driven : 0) != (int)s.turns.GetValueOrDefault() ||
                (s.folders != "-" && !string.Equals(s.folders, folders, StringComparison.Ordinal)))
            .Select(s => s.id)
            .ToList();
        // Each re-enqueue runs on its own, without a transaction. The return value is the number
        // of rows matched.
        foreach (var id in sent)
        {
            db.Execute(EnqueueSql, new { id, at = Stamp(at) });
        }
        return sent.Count;
    }

    public IReadOnlyList<SessionCostOutboxItem> ListPending(int limit)
    {
        using var db = Open();
        // Rows never attempted sort first, because false sorts before true. After them come the
        // oldest last attempts, then the oldest enqueues. A limit of 0 or less is raised to 1.
        return db.Query<PendingRow>("""
            SELECT SessionId, Version, Attempts, SentProject, SentTurnsDriven FROM SessionCostOutbox
            WHERE SentAt IS NULL AND DeadLetteredAt IS NULL
            ORDER BY LastAttemptAt IS NOT NULL, LastAttemptAt, EnqueuedAt
            LIMIT @limit;
            """, new { limit = Math.Max(1, limit) })
            .Select(r => new SessionCostOutboxItem(
                r.SessionId, r.Version, (int)r.Attempts, r.SentProject, r.SentTurnsDriven is { } t ? (int)t : null))
            .ToList();
    }

    public bool MarkSent(
        string sessionId, long version, string status, string? project, int? turnsDriven, string folders, DateTimeOffset at) =>
        InTransaction((db, tx) =>
        {
            // The sent derivation is written whatever the Version, so it records the latest send
            // even when the completing update below matches nothing.
            db.Execute("""
                UPDATE SessionCostOutbox SET SentProject=@project, SentTurnsDriven=@turnsDriven, SentFolders=@folders
                WHERE SessionId=@sessionId;
                """, new { sessionId, project, turnsDriven, folders }, tx);
            // Returns true only when exactly one row still has this Version and is unsent. If the
            // session was re-enqueued in the meantime, this returns false and the newer Version
            // stays pending.
            return db.Execute("""
                UPDATE SessionCostOutbox SET SentAt=@at, SentStatus=@status, Attempts=Attempts + 1, LastAttemptAt=@at,
                    LastError=NULL
                WHERE SessionId=@sessionId AND Version=@version AND SentAt IS NULL;
                """, new { sessionId, version, status, at = Stamp(at) }, tx) == 1;
        });

    /// <summary>Clears the sent project and turn count of a session.</summary>
    public void RecordWithdrawn(string sessionId)
    {
        using var db = Open();
        // This has no SentAt condition. With SentProject cleared, EnqueueStale only reconsiders
        // the row if its status has the unscoped prefix.
        db.Execute("UPDATE SessionCostOutbox SET SentProject=NULL, SentTurnsDriven=NULL WHERE SessionId=@sessionId;", new { sessionId });
    }

    public void MarkParked(string sessionId, string error, DateTimeOffset at)
    {
        using var db = Open();
        // No attempt is counted, so parking never moves a row toward dead-lettering. The new
        // LastAttemptAt moves it behind other rows in ListPending, and LastError makes Status
        // count it as Failing.
        db.Execute("UPDATE SessionCostOutbox SET LastAttemptAt=@at, LastError=@error WHERE SessionId=@sessionId AND SentAt IS NULL;"
            , new { sessionId, error, at = Stamp(at) });
    }

    public void MarkFailed(string sessionId, string error, DateTimeOffset at)
    {
        using var db = Open();
        // Counts an attempt but not a rejection, so repeated failures never dead-letter the row.
        db.Execute("""
            UPDATE SessionCostOutbox SET Attempts=Attempts + 1, LastAttemptAt=@at, LastError=@error
            WHERE SessionId=@sessionId AND SentAt IS NULL;
            """, new { sessionId, error, at = Stamp(at) });
    }

    public bool MarkRejected(string sessionId, string error, DateTimeOffset at, int maxRejections)
    {
        using var db = Open();
        // RETURNING resolves the dead-letter inside the statement, so the "just dead-lettered"
        // answer can't be lost if the connection drops between an UPDATE and a read-back.
        var deadLetteredNow = db.ExecuteScalar<long?>("""
            UPDATE SessionCostOutbox SET Attempts=Attempts + 1, LastAttemptAt=@at, LastError=@error,
                Rejections=COALESCE(Rejections, 0) + 1,
                DeadLetteredAt=CASE WHEN COALESCE(Rejections, 0) + 1 >= @max THEN @at ELSE NULL END
            WHERE SessionId=@sessionId AND SentAt IS NULL AND DeadLetteredAt IS NULL
            RETURNING DeadLetteredAt IS NOT NULL;
            """, new { sessionId, error, at = Stamp(at), max = Math.Max(1, maxRejections) });
        // RETURNING yields 1 or 0. When no row matches, for example a row already sent or
        // dead-lettered, the scalar is null and the result is false.
        return deadLetteredNow == 1L;
    }

    /// <summary>Undated-entry counts by reason across every scanned transcript.</summary>
    private const string UndatedSql = """
        SELECT u.key, SUM(u.value) FROM SessionTranscripts t, json_each(COALESCE(t.Undated, '{}')) u
        GROUP BY u.key;
        """;

    public SessionCostOutboxStatus Status()
    {
        using var db = Open();
        // One pass with conditional sums, where COALESCE keeps the sums at 0 on an empty outbox.
        // The categories overlap: Queued counts every row, and Failing includes dead-lettered and
        // parked rows that have an error.
        var status = db.QueryFirst<StatusRow>("""
            SELECT
                COUNT(*) AS Queued,
                COALESCE(SUM(CASE WHEN SentAt IS NULL AND DeadLetteredAt IS NULL THEN 1 ELSE 0 END), 0) AS Pending,
                COALESCE(SUM(CASE WHEN SentAt IS NOT NULL AND SentProject IS NOT NULL THEN 1 ELSE 0 END), 0) AS Sent,
                COALESCE(SUM(CASE WHEN SentAt IS NOT NULL AND SentStatus = 'withdrawn' THEN 1 ELSE 0 END), 0) AS Withdrawn,
                COALESCE(SUM(CASE WHEN SentAt IS NOT NULL AND SentStatus = 'excluded' THEN 1 ELSE 0 END), 0) AS Excluded,
                COALESCE(SUM(CASE WHEN SentAt IS NULL AND LastError IS NOT NULL THEN 1 ELSE 0 END), 0) AS Failing,
                COALESCE(SUM(CASE WHEN SentAt IS NULL AND DeadLetteredAt IS NOT NULL THEN 1 ELSE 0 END), 0) AS DeadLettered,
                (SELECT COUNT(*) FROM SessionTranscripts) AS Transcripts,
                (SELECT LastError FROM SessionCostOutbox WHERE SentAt IS NULL AND LastError IS NOT NULL
                 ORDER BY LastAttemptAt DESC LIMIT 1) AS LastError
            FROM SessionCostOutbox;
            """);

        // Every known reason is seeded with 0 so that absent reasons are still reported. A stored
        // reason outside the known set is added as an extra key.
        var unscoped = SessionCostUnscopedReasons.All.ToDictionary(r => r, _ => 0, StringComparer.Ordinal);
        foreach (var (sentStatus, count) in db.Query<(string, long)>("""
            SELECT SentStatus, COUNT(*) FROM SessionCostOutbox
            WHERE SentAt IS NOT NULL AND substr(SentStatus, 1, @n) = @prefix
            GROUP BY SentStatus;
            """, new { n = SessionCostOutcomes.UnscopedPrefix.Length, prefix = SessionCostOutcomes.UnscopedPrefix }))
        {
            // Strips the prefix, so the key is the reason alone.
            unscoped[sentStatus[SessionCostOutcomes.UnscopedPrefix.Length..]] = (int)count;
        }

        var undated = TurnUsageUndated.All.ToDictionary(r => r, _ => 0, StringComparer.Ordinal);
        // Sums each reason's count across the Undated JSON objects of all transcripts. A NULL
        // Undated is read as an empty object.
        foreach (var (reason, count) in db.Query<(string, long)>(UndatedSql))
        {
            undated[reason] = (int)count;
        }

        return new SessionCostOutboxStatus(
            (int)status.Queued, (int)status.Pending, (int)status.Sent, (int)status.Withdrawn, (int)status.Excluded,
            (int)status.Failing, (int)status.DeadLettered, (int)status.Transcripts, status.LastError, unscoped, undated);
    }

    /// <summary>
    /// Converting to UTC before the "O" format gives stored strings one fixed shape, so text
    /// ordering on these columns follows time order.
    /// </summary>
    private static string Stamp(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null or blank becomes null. ToState relies on ModifiedAt always being written, hence its
    /// null-forgiving read.
    /// </summary>
    private static DateTimeOffset? Parse(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : DateTimeOffset.Parse(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Web defaults use camelCase names on write and case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Raw SessionTranscripts row. ToState rebuilds the state from the JSON and time strings
    /// written by SaveTranscript.
    /// </summary>
    private sealed class Row
    {
        public string Path { get; init; } = "";
        public string SessionId { get; init; } = "";
        public string Kind { get; init; } = "";
        public long Length { get; init; }
        public string ModifiedAt { get; init; } = "";
        public string Position { get; init; } = "";
        public string Usage { get; init; } = "[]";
        /// <summary>
        /// A JSON null in Usage or RecentIds yields an empty list in ToState.
        /// </summary>
        public string RecentIds { get; init; } = "[]";
        public string? Cwd { get; init; }
        public string? FirstActivityAt { get; init; }
        public string? LastActivityAt { get; init; }
        /// <summary>
        /// A null or empty value becomes an empty ordinal dictionary instead of a parse error.
        /// </summary>
        public string? Undated { get; init; }

        public SessionTranscriptState ToState() => new(
            Path,
            SessionId,
            Kind,
            Length,
            Parse(ModifiedAt)!.Value,
            JsonSerializer.Deserialize<TurnTranscriptPosition>(Position, Json)
                ?? TurnTranscriptPosition.Start,
            JsonSerializer.Deserialize<List<TurnDayModelUsage>>(Usage, Json) ?? [],
            JsonSerializer.Deserialize<List<string>>(RecentIds, Json) ?? [],
            Cwd,
            Parse(FirstActivityAt),
            Parse(LastActivityAt))
        {
            Undated = string.IsNullOrEmpty(Undated)
                ? new Dictionary<string, int>(StringComparer.Ordinal)
                : JsonSerializer.Deserialize<Dictionary<string, int>>(Undated, Json) ?? new(StringComparer.Ordinal),
        };
    }

    /// <summary>
    /// SQLite integers arrive as long. ListPending narrows them to int.
    /// </summary>
    private sealed class PendingRow
    {
        public string SessionId { get; init; } = "";
        public long Version { get; init; }
        public long Attempts { get; init; }
        public string? SentProject { get; init; }
        public long? SentTurnsDriven { get; init; }
    }

    /// <summary>
    /// Property names must match the column aliases in Status for Dapper to fill them.
    /// </summary>
    private sealed class StatusRow
    {
        public long Queued { get; init; }
        public long Pending { get; init; }
        public long Sent { get; init; }
        public long Withdrawn { get; init; }
        public long Excluded { get; init; }
        public long Failing { get; init; }
        public long DeadLettered { get; init; }
        public long Transcripts { get; init; }
        public string? LastError { get; init; }
    }
}
