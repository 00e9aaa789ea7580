/*
 * Stores and reads each dispatched turn as one TurnLedger row keyed by DispatchId, with side
 * tables for close history, replaced sessions, bound keys, return signals, usage buckets, phase
 * resolutions and a summary outbox. Writers mostly run a guarded UPDATE or INSERT whose WHERE
 * clause encodes the allowed state change, and report success only when exactly one row changed,
 * so a repeated or out-of-order call returns false instead of overwriting. Several fact writers
 * call EnqueueSummary inside the same transaction, which bumps the row's outbox version once the
 * turn is closed. Timestamps are written as UTC round-trip text by Stamp and parsed back in the
 * private row classes, and every JSON column shares one serializer setting.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PriroTec.Conductor.Binding;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Persistence;
using Dapper;

namespace PriroTec.Conductor.Dispatch.Turns
{
    /// <summary>Persists the turn ledger in the daemon's SQLite store, beside the dispatch and build ledgers it joins to.</summary>
    public sealed class SqliteTurnLedger(IDbConnectionFactory factory) : SqliteRepositoryBase(factory), ITurnLedger
    {
        /// <summary>
        /// Web defaults write camelCase property names. This reaches beyond round-tripping:
        /// ListSessionSets reads the stored handoff trail in SQL through the key '$.fromSessionId',
        /// so changing these options changes what that query can find.
        /// </summary>
        private static readonly JsonSerializerOptions EvidenceJson = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// Shared SELECT list for every read that builds a TurnLedgerEntry. Row binds these by
        /// column name, so a new column reaches the entry only when it is added both here and to
        /// Row. It lists more columns than InsertRow writes, because close, usage, skill-evidence
        /// and handoff columns are filled by later updates.
        /// </summary>
        private const string Columns =
            "DispatchId, TurnId, SessionName, SessionId, Project, TaskNumber, PhaseNumber, Lane, Target, Intent, " +
            "WorktreePath, CounterpartAddress, CoordinatorAddress, CreatedAt, ClosedAt, ExecutionProfile, Model, Effort, " +
            "ProfileSource, ProfileEvidence, TaskRef, CoordinatorSessionId, BirthOutcome, BirthNote, BirthMeasuredAt, " +
            "UsageStatus, UsageNote, UsageMeasuredAt, Surface, ProfileSlot, FallbackReason, Catalog, LaunchMessage, " +
            "ExecutionFailure, KeyId, BuildJobId, ClosedBy, CloseArm, CloseReason, DispatchReviewId, DispatchReviewResult, " +
            "DispatchPhaseStatus, IssueRef, IssueWorkOrdinal, IssueWorkStage, SkillEvidence, AreaSource, AreaKey, AreaScope, " +
            "LaneSelection, UsageNoteCode, UsageNoteParams, CoordinatorHandoffs, SkillExclusion";

        /// <summary>
        /// Lets one parameter name either a turn or a dispatch. A TurnId match ranks 0 and a
        /// DispatchId match ranks 1, so when "x" is the TurnId of row B and the DispatchId of row
        /// A, LIMIT 1 picks row B.
        /// </summary>
        private const string ByEitherId = "WHERE TurnId=@id OR DispatchId=@id ORDER BY CASE WHEN TurnId=@id THEN 0 ELSE 1 END LIMIT 1";

        /// <summary>
        /// Newest first and only rows that already have a session id; FindLatestSessionInWorktree
        /// relies on this order to take the first matching row as the latest.
        /// </summary>
        internal const string LatestSessionsSql =
            "SELECT " + Columns + " FROM TurnLedger WHERE SessionId IS NOT NULL ORDER BY CreatedAt DESC;";

        /// <summary>
        /// Open turns, newest first.
        /// </summary>
        internal const string OpenSql =
            "SELECT " + Columns + " FROM TurnLedger WHERE ClosedAt IS NULL ORDER BY CreatedAt DESC;";

        private const string SignalColumns = "Id, DispatchId, Kind, SignaledAt, KeyId, ReadAt, ReadBy";

        // MarkClosed reports true only for the call that performed the close. Once the row has a close
        // action, later attempts are harmless false no-ops; Reopen must be the deliberate way back to open.
        public bool MarkUnbornClosed(string dispatchId, DateTimeOffset closedAt, string? closedBy = null, string? closeReason = null)
        {
            // Closes only a dispatch that is still open and has no TurnId, addressed strictly by
            // DispatchId. A row with ClosedAt and TurnId both NULL changes and gets a TurnCloses
            // entry; a second call finds ClosedAt set, changes nothing and returns false. A row
            // that already carries a TurnId is not matched here; MarkClosed handles it.
            if (string.IsNullOrWhiteSpace(dispatchId)) return false;
            return InTransaction(
                (db, tx) =>
                {
                    // The == 1 test makes the result mean that this call performed the close; the
                    // history row and outbox bump are written only then, so two competing callers
                    // leave a single close record.
                    var changed = db.Execute(
                        "UPDATE TurnLedger SET ClosedAt=@at, ClosedBy=@by, CloseReason=@reason WHERE DispatchId=@id AND ClosedAt IS NULL AND TurnId IS NULL;",
                        new { id = dispatchId, at = Stamp(closedAt), by = closedBy, reason = closeReason }, tx) == 1;
                    if (changed) RecordClose(db, tx, dispatchId);
                    return changed;
                });
        }

        public bool MarkClosed(string turnId, DateTimeOffset closedAt, string? closedBy = null, string? closeArm = null, string? closeReason = null)
        {
            // The id may be a turn id or a dispatch id; the inner SELECT resolves it with the same
            // preference as ByEitherId, and the update then targets that row's DispatchId while it
            // is still open. Unlike MarkUnbornClosed it also stores CloseArm and does not care
            // whether a TurnId exists.
            if (string.IsNullOrWhiteSpace(turnId)) return false;
            return InTransaction(
                (db, tx) =>
                {
                    var changed = db.Execute(
                        "UPDATE TurnLedger SET ClosedAt=@at, ClosedBy=@by, CloseArm=@arm, CloseReason=@reason WHERE DispatchId=(SELECT DispatchId FROM TurnLedger WHERE TurnId=@id OR DispatchId=@id ORDER BY CASE WHEN TurnId=@id THEN 0 ELSE 1 END LIMIT 1) AND ClosedAt IS NULL;",
                        new { id = turnId, at = Stamp(closedAt), by = closedBy, arm = closeArm, reason = closeReason }, tx) == 1;
                    // RecordClose receives the caller's id rather than the resolved DispatchId;
                    // its SQL resolves the id the same way, so it copies the row this update just
                    // closed.
                    if (changed) RecordClose(db, tx, turnId);
                    return changed;
                });
        }

        /// <summary>Reverses the latest close in one transaction; later attempts are false no-ops.</summary>
        public bool Reopen(string dispatchId, DateTimeOffset reopenedAt)
        {
            // Addressed by DispatchId only. Clearing all four close columns makes the row open
            // again, so a later MarkClosed or MarkUnbornClosed can close it anew and each such
            // close adds a fresh TurnCloses row.
            if (string.IsNullOrWhiteSpace(dispatchId)) return false;
            return InTransaction(
                (db, tx) =>
                {
                    var changed = db.Execute(
                        "UPDATE TurnLedger SET ClosedAt=NULL, ClosedBy=NULL, CloseArm=NULL, CloseReason=NULL WHERE DispatchId=@DispatchId AND ClosedAt IS NOT NULL;",
                        new { DispatchId = dispatchId }, tx) == 1;
                    // Only the newest close record (highest Id) is stamped, and only while
                    // unstamped. Example: closes with Id 4 and 9 for one dispatch; reopening
                    // stamps Id 9 and leaves Id 4 as it was.
                    if (changed)
                        db.Execute(
                            "UPDATE TurnCloses SET ReopenedAt=@at\nWHERE Id=(SELECT MAX(Id) FROM TurnCloses WHERE DispatchId=@DispatchId) AND ReopenedAt IS NULL;",
                            new { DispatchId = dispatchId, at = Stamp(reopenedAt) }, tx);
                    return changed;
                });
        }

        public IReadOnlyList<TurnCloseRow> ListTurnCloses(string dispatchId)
        {
            // Ordered by insertion Id, which follows the order the closes were recorded; each
            // entry's ReopenedAt stays null while that close is the one still standing.
            if (string.IsNullOrWhiteSpace(dispatchId)) return Array.Empty<TurnCloseRow>();
            using var db = Open();
            return db.Query<CloseRow>(
                    "SELECT ClosedAt, CloseReason, ClosedBy, CloseArm, ReopenedAt FROM TurnCloses WHERE DispatchId=@id ORDER BY Id;",
                    new { id = dispatchId })
                .Select(r => r.ToClose())
                .ToList();
        }

        /// <summary>
        /// Dapper target for TurnCloses rows. Times come back as the text Stamp wrote and are
        /// parsed in ToClose, where a blank ReopenedAt means the close was never reversed.
        /// </summary>
        private sealed class CloseRow
        {
            public string ClosedAt { get; init; } = "";
            public string? CloseReason { get; init; }
            public string? ClosedBy { get; init; }
            public string? CloseArm { get; init; }
            public string? ReopenedAt { get; init; }

            public TurnCloseRow ToClose() => new(
                DateTimeOffset.Parse(ClosedAt, CultureInfo.InvariantCulture), CloseReason, ClosedBy, CloseArm,
                string.IsNullOrWhiteSpace(ReopenedAt) ? null : DateTimeOffset.Parse(ReopenedAt, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Copies the close columns of the row resolved from the id into TurnCloses, so each close
        /// survives in history even after Reopen clears them on the ledger row. It must run after
        /// the close UPDATE in the same transaction, or it would copy the earlier, empty close
        /// fields.
        /// </summary>
        private const string RecordCloseSql =
            "INSERT INTO TurnCloses (DispatchId, ClosedAt, CloseReason, ClosedBy, CloseArm)\n" +
            "SELECT DispatchId, ClosedAt, CloseReason, ClosedBy, CloseArm FROM TurnLedger\n" +
            "WHERE DispatchId=(SELECT DispatchId FROM TurnLedger " + ByEitherId + ");";

        /// <summary>
        /// Called only after a close landed. EnqueueSummary inserts outbox Version 1 the first time
        /// a closed row is enqueued and on each later call raises Version by one and clears SentAt,
        /// Rejections and DeadLetteredAt, so versions go 1, 2, 3 across a close followed by a usage
        /// record and a note append.
        /// </summary>
        private static void RecordClose(IDbConnection db, IDbTransaction tx, string id)
        {
            db.Execute(RecordCloseSql, new { id }, tx);
            EnqueueSummary(db, id, tx);
        }

        public bool Record(TurnLedgerEntry entry)
        {
            // The binding is checked before any database work, so a malformed entry throws
            // ArgumentException and nothing is written. The insert and its key binding then share
            // one transaction.
            if (entry.Bound() is TurnRecordBinding.Malformed malformed)
                throw new ArgumentException(ConductorMessages.Text("turn.binding.malformed#write",
                    ("dispatchId", entry.DispatchId), ("reason", malformed.Reason)), nameof(entry));
            return InTransaction((db, tx) =>
            {
                // A repeated DispatchId hits ON CONFLICT DO NOTHING and returns false, and then no
                // key is inserted, so a duplicate record leaves TurnKeys unchanged.
                var recorded = InsertRow(db, tx, entry);
                if (recorded && !string.IsNullOrWhiteSpace(entry.KeyId))
                    InsertKey(db, tx, entry.DispatchId, entry.KeyId!, entry.CreatedAt);
                return recorded;
            });
        }

        /// <summary>
        /// Writes the entry's values as mapped by ToRow. ClosedBy, CloseArm, CloseReason, the usage
        /// columns, SkillEvidence and CoordinatorHandoffs are absent here; the close, usage,
        /// birth-stamp and handoff writers set them later.
        /// </summary>
        private static bool InsertRow(IDbConnection db, IDbTransaction tx, TurnLedgerEntry entry) =>
            db.Execute(
                "INSERT INTO TurnLedger\n" +
                "    (DispatchId, TurnId, SessionName, SessionId, Project, TaskNumber, PhaseNumber, Lane, Target, Intent,\n" +
                "     WorktreePath, CounterpartAddress, CoordinatorAddress, CreatedAt, ClosedAt,\n" +
                "     ExecutionProfile, Model, Effort, ProfileSource, ProfileEvidence, TaskRef, CoordinatorSessionId,\n" +
                "     BirthOutcome, BirthNote, BirthMeasuredAt, Surface, ProfileSlot, FallbackReason,\n" +
                "     Catalog, LaunchMessage, ExecutionFailure, KeyId, BuildJobId,\n" +
                "     DispatchReviewId, DispatchReviewResult, DispatchPhaseStatus, IssueRef, IssueWorkOrdinal, IssueWorkStage,\n" +
                "     AreaSource, AreaKey, AreaScope, LaneSelection, SkillExclusion)\n" +
                "VALUES\n" +
                "    (@DispatchId, @TurnId, @SessionName, @SessionId, @Project, @TaskNumber, @PhaseNumber, @Lane, @Target, @Intent,\n" +
                "     @WorktreePath, @CounterpartAddress, @CoordinatorAddress, @CreatedAt, @ClosedAt,\n" +
                "     @ExecutionProfile, @Model, @Effort, @ProfileSource, @ProfileEvidence, @TaskRef, @CoordinatorSessionId,\n" +
                "     @BirthOutcome, @BirthNote, @BirthMeasuredAt, @Surface, @ProfileSlot, @FallbackReason,\n" +
                "     @Catalog, @LaunchMessage, @ExecutionFailure, @KeyId, @BuildJobId,\n" +
                "     @DispatchReviewId, @DispatchReviewResult, @DispatchPhaseStatus, @IssueRef, @IssueWorkOrdinal, @IssueWorkStage,\n" +
                "     @AreaSource, @AreaKey, @AreaScope, @LaneSelection, @SkillExclusion)\n" +
                "ON CONFLICT(DispatchId) DO NOTHING;", ToRow(entry), tx) == 1;

        /// <summary>
        /// Same write as StampBirthObservingClose with the close observation dropped.
        /// </summary>
        public bool StampBirth(string dispatchId, TurnBirthStamp stamp) =>
            StampBirthObservingClose(dispatchId, stamp).Stamped;

        public TurnBirthStampWrite StampBirthObservingClose(string dispatchId, TurnBirthStamp stamp)
        {
            // The birth stamp lands once: the update matches only while BirthOutcome is still
            // 'pending', so the first stamp wins and later ones return (false, null, null).
            // Session id and evidence fall back to the stored values through COALESCE when the
            // stamp has none, while TurnId, outcome, note and measured time are always replaced.
            if (string.IsNullOrWhiteSpace(dispatchId))
                return new(false, null, null);
            // Evidence objects are serialized before the transaction with the shared options; a
            // null object becomes SQL NULL and so keeps the JSON already stored.
            var args = new
            {
                DispatchId = dispatchId,
                stamp.TurnId,
                stamp.SessionId,
                ProfileEvidence = stamp.ProfileEvidence is null ? null : JsonSerializer.Serialize(stamp.ProfileEvidence, EvidenceJson),
                SkillEvidence = stamp.SkillEvidence is null ? null : JsonSerializer.Serialize(stamp.SkillEvidence, EvidenceJson),
                Outcome = stamp.Outcome,
                Note = stamp.Note,
                MeasuredAt = Stamp(stamp.MeasuredAt),
                Pending = "pending",
            };
            return InTransaction((db, tx) =>
            {
                var stamped = db.Execute(
                    "UPDATE TurnLedger SET\n" +
                    "    TurnId=@TurnId, SessionId=COALESCE(@SessionId, SessionId),\n" +
                    "    ProfileEvidence=COALESCE(@ProfileEvidence, ProfileEvidence),\n" +
                    "    SkillEvidence=COALESCE(@SkillEvidence, SkillEvidence),\n" +
                    "    BirthOutcome=@Outcome, BirthNote=@Note, BirthMeasuredAt=@MeasuredAt\n" +
                    "WHERE DispatchId=@DispatchId AND BirthOutcome=@Pending;", args, tx) == 1;
                if (!stamped) return new TurnBirthStampWrite(false, null, null);
                // Still inside the transaction, the outbox is bumped (no effect while the row is
                // open) and ClosedAt and ClosedBy are read back, so the caller learns whether the
                // turn was already closed at the moment its birth was stamped.
                EnqueueSummary(db, dispatchId, tx);
                var (closedAt, closeBy) = db.QuerySingle<(string? ClosedAt, string? ClosedBy)>(
                    "SELECT ClosedAt, ClosedBy FROM TurnLedger WHERE DispatchId=@DispatchId;",
                    new { DispatchId = dispatchId }, tx);
                return new TurnBirthStampWrite(true, string.IsNullOrWhiteSpace(closedAt)
                    ? null : DateTimeOffset.Parse(closedAt!, CultureInfo.InvariantCulture), closeBy);
            });
        }

        public bool AppendBirthNote(string dispatchId, string note)
        {
            // Appends only once the birth is resolved: rows in 'pending' or 'awaiting-build' are
            // left alone, and a NULL BirthOutcome also fails NOT IN, matching ToEntry, which reads
            // NULL as 'pending'. The SQL joins with one space, so a stored note "late" plus
            // "retry" becomes "late retry", and a NULL or empty note becomes just "retry".
            if (string.IsNullOrWhiteSpace(dispatchId) || string.IsNullOrWhiteSpace(note)) return false;
            return InTransaction((db, tx) =>
            {
                var changed = db.Execute(
                    "UPDATE TurnLedger SET BirthNote=CASE WHEN COALESCE(BirthNote, '')='' THEN @Note ELSE BirthNote || ' ' || @Note END\n" +
                    "WHERE DispatchId=@DispatchId AND BirthOutcome NOT IN (@Pending, @Awaiting);",
                    new { DispatchId = dispatchId, Note = note, Pending = "pending", Awaiting = "awaiting-build" }, tx) == 1;
                if (changed) EnqueueSummary(db, dispatchId, tx);
                return changed;
            });
        }

        public bool ReleaseForLaunch(string dispatchId, string note, string? message = null)
        {
            // Moves an open row from 'awaiting-build' to 'pending' so StampBirthObservingClose can
            // then stamp it. The note is replaced outright and LaunchMessage only when a message
            // is given. One statement, so no transaction is opened; a closed row or one in any
            // other state returns false.
            if (string.IsNullOrWhiteSpace(dispatchId)) return false;
            using var db = Open();
            return db.Execute(
                "UPDATE TurnLedger SET BirthOutcome=@Pending, BirthNote=@Note,\n" +
                "    LaunchMessage=COALESCE(@Message, LaunchMessage)\n" +
                "WHERE DispatchId=@DispatchId AND BirthOutcome=@Awaiting AND ClosedAt IS NULL;",
                new { DispatchId = dispatchId, Note = note, Message = message,
                      Pending = "pending", Awaiting = "awaiting-build" }) == 1;
        }

        /// <summary>
        /// Fallback updates the slot's proof before launch.
        /// A real second venue becomes history first; otherwise the stamped row becomes the fallback.
        /// </summary>
        public bool SwitchToFallback(string dispatchId, TurnExecutionProfile fallback, string? fromTurnId = null,
            string? message = null, string? keyId = null)
        {
            // A profile whose IsFallback is false is rejected before touching the database. The
            // key is bound with the current UTC time only when the row switch landed.
            if (string.IsNullOrWhiteSpace(dispatchId) || !fallback.IsFallback) return false;
            // The fallback row and its grant are one unit: a switch that lands without its credential
            // leaves a running fallback that cannot do anything — and a failed grant lands neither.
            return InTransaction((db, tx) =>
            {
                var landed = SwitchRow(db, tx, dispatchId, fallback, fromTurnId, message, keyId);
                if (landed && !string.IsNullOrWhiteSpace(keyId))
                    InsertKey(db, tx, dispatchId, keyId!, DateTimeOffset.UtcNow);
                return landed;
            });
        }

        /// <summary>
        /// Two modes. Without fromTurnId the fallback takes over a row that was never born, keeping
        /// its stamped values; with fromTurnId it replaces a turn that already ran, first archiving
        /// that turn's session. Blank model, effort, key and fromTurnId are passed as NULL so the
        /// COALESCE and IS NULL tests treat blank as absent.
        /// </summary>
        private static bool SwitchRow(IDbConnection db, IDbTransaction tx, string dispatchId,
            TurnExecutionProfile fallback, string? fromTurnId, string? message, string? keyId)
        {
            // The session is archived only if that turn is still the row's TurnId, the row is
            // open, it has a session and its slot is primary (NULL counts as primary); ON CONFLICT
            // keeps each dispatch and session pair recorded once.
            if (!string.IsNullOrWhiteSpace(fromTurnId))
                db.Execute(
                    "INSERT INTO TurnSessionHistory (DispatchId, SessionId, RecordedAt)\n" +
                    "SELECT DispatchId, SessionId, @At FROM TurnLedger\n" +
                    "WHERE DispatchId=@DispatchId AND ClosedAt IS NULL AND TurnId=@FromTurnId AND SessionId IS NOT NULL\n" +
                    "  AND COALESCE(ProfileSlot, @Primary)=@Primary\n" +
                    "ON CONFLICT(DispatchId, SessionId) DO NOTHING;",
                    new { DispatchId = dispatchId, FromTurnId = fromTurnId, Primary = "primary",
                          At = Stamp(DateTimeOffset.UtcNow) }, tx);
            // Both modes need an open row still in the primary slot, so a second switch after
            // ProfileSlot became 'fallback' matches nothing and returns false. Without fromTurnId
            // the row must be 'pending' and keeps its turn, session, evidence and note; with it,
            // the row must carry that TurnId and the CASE expressions, having no ELSE, set those
            // columns to NULL and the note to the fallback reason. Either way BirthOutcome becomes
            // 'pending' again.
            return db.Execute(
                "UPDATE TurnLedger SET Model=@Model, Effort=@Effort, Surface=@Surface, Catalog=@Catalog, ProfileSlot=@Fallback,\n" +
                "    FallbackReason=@Reason, LaunchMessage=COALESCE(@Message, LaunchMessage), KeyId=COALESCE(@KeyId, KeyId),\n" +
                "    TurnId=CASE WHEN @FromTurnId IS NULL THEN TurnId END,\n" +
                "    SessionId=CASE WHEN @FromTurnId IS NULL THEN SessionId END,\n" +
                "    ProfileEvidence=CASE WHEN @FromTurnId IS NULL THEN ProfileEvidence END,\n" +
                "    SkillEvidence=CASE WHEN @FromTurnId IS NULL THEN SkillEvidence END,\n" +
                "    BirthMeasuredAt=CASE WHEN @FromTurnId IS NULL THEN BirthMeasuredAt END,\n" +
                "    BirthNote=CASE WHEN @FromTurnId IS NULL THEN BirthNote ELSE @Reason END,\n" +
                "    BirthOutcome=@Pending\n" +
                "WHERE DispatchId=@DispatchId AND ClosedAt IS NULL\n" +
                "  AND ((@FromTurnId IS NULL AND BirthOutcome=@Pending) OR (@FromTurnId IS NOT NULL AND TurnId=@FromTurnId))\n" +
                "  AND COALESCE(ProfileSlot, @Primary)=@Primary;",
                new
                {
                    DispatchId = dispatchId, Primary = "primary",
                    Model = string.IsNullOrWhiteSpace(fallback.Model) ? null : fallback.Model,
                    Effort = string.IsNullOrWhiteSpace(fallback.Effort) ? null : fallback.Effort,
                    fallback.Surface, fallback.Catalog, Fallback = "fallback",
                    Reason = fallback.FallbackReason, Message = message,
                    KeyId = string.IsNullOrWhiteSpace(keyId) ? null : keyId,
                    FromTurnId = string.IsNullOrWhiteSpace(fromTurnId) ? null : fromTurnId, Pending = "pending",
                }, tx) == 1;
        }

        /// <summary>
        /// Gathers every session id the ledger knows: current ones with blanks excluded, plus
        /// replaced ones from TurnSessionHistory, with UNION removing duplicates.
        /// </summary>
        public TurnSessionSets ListSessionSets()
        {
            using var db = Open();
            var ids = db.Query<string>(
                    "SELECT SessionId FROM TurnLedger WHERE SessionId IS NOT NULL AND SessionId <> ''\n" +
                    "UNION\nSELECT SessionId FROM TurnSessionHistory;")
                .ToList();
            // Pairs each dispatch with every coordinator session that has held it: the current
            // CoordinatorSessionId and each fromSessionId in the handoff trail, unpacked in SQL
            // with json_each. Blank or missing sessions are dropped and DISTINCT collapses repeats
            // before TurnSessionSets.From combines both lists.
            var pairs = db.Query<(string DispatchId, string SessionId, string Project)>(
                "SELECT DISTINCT DispatchId, Session, Project FROM (\n" +
                "    SELECT DispatchId, CoordinatorSessionId AS Session, Project FROM TurnLedger WHERE CoordinatorSessionId IS NOT NULL\n" +
                "    UNION\n" +
                "    SELECT t.DispatchId, json_extract(h.value, '$.fromSessionId'), t.Project\n" +
                "    FROM TurnLedger t, json_each(t.CoordinatorHandoffs) h\n" +
                "    WHERE t.CoordinatorHandoffs IS NOT NULL)\n" +
                "WHERE Session IS NOT NULL AND Session <> '';");
            return TurnSessionSets.From(ids, pairs);
        }

        public IReadOnlyList<string> ListReplacedSessions(string dispatchId)
        {
            // Sessions archived by SwitchRow before a fallback took over, oldest first; SessionId
            // breaks ties between equal RecordedAt values so the order is stable.
            if (string.IsNullOrWhiteSpace(dispatchId)) return [];
            using var db = Open();
            return db.Query<string>(
                "SELECT SessionId FROM TurnSessionHistory\n" +
                "WHERE DispatchId=@DispatchId AND SessionId <> ''\n" +
                "ORDER BY RecordedAt, SessionId;", new { DispatchId = dispatchId }).ToList();
        }

        public bool RecordExecutionFailure(string dispatchId, string failure)
        {
            // First failure wins: the update needs an open row with no failure yet, so later
            // calls, and any call after the close, return false.
            if (string.IsNullOrWhiteSpace(dispatchId) || string.IsNullOrWhiteSpace(failure)) return false;
            using var db = Open();
            return db.Execute(
                "UPDATE TurnLedger SET ExecutionFailure=@Failure\n" +
                "WHERE DispatchId=@DispatchId AND ClosedAt IS NULL AND ExecutionFailure IS NULL;",
                new { DispatchId = dispatchId, Failure = failure }) == 1;
        }

        /// <summary>
        /// Enqueues the row's current version. Materialized writers call
        /// this after their fact lands, in the same transaction.
        /// </summary>
        private static void EnqueueSummary(IDbConnection db, string id, IDbTransaction? tx = null) =>
            db.Execute(
                "INSERT INTO TurnSummaryOutbox (DispatchId, Version, EnqueuedAt)\n" +
                "SELECT DispatchId, 1, @at FROM TurnLedger\n" +
                "WHERE DispatchId=(SELECT DispatchId FROM TurnLedger WHERE TurnId=@id OR DispatchId=@id\n" +
                "                  ORDER BY CASE WHEN TurnId=@id THEN 0 ELSE 1 END LIMIT 1)\n" +
                "  AND ClosedAt IS NOT NULL\n" +
                "ON CONFLICT(DispatchId) DO UPDATE SET\n" +
                "    Version=TurnSummaryOutbox.Version + 1, EnqueuedAt=excluded.EnqueuedAt, SentAt=NULL,\n" +
                "    Rejections=NULL, DeadLetteredAt=NULL;",
                new { id, at = Stamp(DateTimeOffset.UtcNow) }, tx);

        private static string Stamp(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

        public bool HandOverCoordinator(string dispatchId, TurnCoordinatorHandoff handoff)
        {
            // Read, append and write happen in one transaction, so the trail is extended from the
            // version just read. Each handoff adds one JSON entry while the current coordinator
            // columns take the handoff's target; ListSessionSets and ListOpenHandedOverFrom later
            // read that trail. A missing row returns false.
            if (string.IsNullOrWhiteSpace(dispatchId)) return false;
            return InTransaction((db, tx) =>
            {
                var row = db.QuerySingleOrDefault<HandoffRow>(
                    "SELECT CoordinatorHandoffs, ClosedAt FROM TurnLedger WHERE DispatchId=@id;",
                    new { id = dispatchId }, tx);
                // The child's own close ended its turn: no handoff to an archived coordinator.
                if (row is null || !string.IsNullOrWhiteSpace(row.ClosedAt)) return false;
                // A NULL or blank trail starts a new list, so the first handoff stores a
                // one-element array.
                var trail = Handoffs(row.CoordinatorHandoffs) ?? [];
                trail.Add(handoff);
                // The update repeats the open-row test, so the write lands only on a row that is
                // still open.
                return db.Execute(
                    "UPDATE TurnLedger SET CoordinatorAddress=@To, CoordinatorSessionId=@ToSession, CoordinatorHandoffs=@Trail\n" +
                    "WHERE DispatchId=@id AND ClosedAt IS NULL;",
                    new
                    {
                        id = dispatchId,
                        To = handoff.ToAddress,
                        ToSession = handoff.ToSessionId,
                        Trail = JsonSerializer.Serialize(trail, EvidenceJson),
                    }, tx) == 1;
            });
        }

        /// <summary>
        /// Only the two columns the handoff needs; ClosedAt stays text because only its presence is
        /// tested.
        /// </summary>
        private sealed class HandoffRow
        {
            public string? CoordinatorHandoffs { get; init; }
            public string? ClosedAt { get; init; }
        }

        public IReadOnlyList<TurnLedgerEntry> ListOpenHandedOverFrom(string sessionId)
        {
            // OpenHandedOverSql narrows to open rows that have a trail and whose current
            // coordinator session is not the given one; IS NOT also keeps rows whose
            // CoordinatorSessionId is NULL. The exact test then runs in .NET with ordinal
            // comparison on each entry's FromSessionId, so a session that appears only as a
            // handoff target is not matched.
            if (string.IsNullOrWhiteSpace(sessionId)) return [];
            using var db = Open();
            return db.Query<Row>(OpenHandedOverSql, new { sessionId })
                .Select(r => r.ToEntry())
                .Where(e => (e.CoordinatorHandoffs ?? []).Any(
                    h => string.Equals(h.FromSessionId, sessionId, StringComparison.Ordinal)))
                .ToList();
        }

        /// <summary>
        /// The still-open entries whose coordinator was handed away from another session. SQL prunes
        /// to handoffs; the trail's <c>FromSessionId</c> is the identity of record.
        /// </summary>
        internal const string OpenHandedOverSql = "SELECT " + Columns +
            " FROM TurnLedger WHERE ClosedAt IS NULL AND CoordinatorHandoffs IS NOT NULL AND CoordinatorSessionId IS NOT @sessionId ORDER BY CreatedAt DESC;";

        /// <summary>
        /// Trims the key before storing, so callers may pass it untrimmed. INSERT OR IGNORE turns a
        /// row rejected by a table constraint into a silent no-op instead of an exception inside
        /// the caller's transaction.
        /// </summary>
        private static void InsertKey(IDbConnection db, IDbTransaction tx, string dispatchId, string keyId, DateTimeOffset at) =>
            db.Execute("INSERT OR IGNORE INTO TurnKeys (DispatchId, KeyId, BoundAt) VALUES (@DispatchId, @KeyId, @At);",
                new { DispatchId = dispatchId, KeyId = keyId.Trim(), At = Stamp(at) }, tx);

        public bool BindKey(string dispatchId, string keyId, DateTimeOffset boundAt)
        {
            // Unlike the insert paths this binds whether or not the turn is closed; it fails only
            // when no row has the DispatchId. The ledger column holds the latest key, while
            // TurnKeys keeps every key bound to the dispatch.
            if (string.IsNullOrWhiteSpace(dispatchId) || string.IsNullOrWhiteSpace(keyId)) return false;
            return InTransaction((db, tx) =>
            {
                var changed = db.Execute(
                    "UPDATE TurnLedger SET KeyId=@KeyId WHERE DispatchId=@DispatchId;",
                    new { DispatchId = dispatchId, KeyId = keyId.Trim() }, tx) == 1;
                if (changed) InsertKey(db, tx, dispatchId, keyId, boundAt);
                return changed;
            });
        }

        /// <summary>
        /// Key reads carry the turn's project, task, phase, lane and close time from the join, so
        /// callers can group or filter keys without a second read.
        /// </summary>
        private const string KeyColumns = "k.DispatchId, k.KeyId, k.BoundAt, k.RevokedAt, t.Project, t.TaskNumber, t.PhaseNumber, t.Lane, t.ClosedAt";
        private const string KeyJoin = "FROM TurnKeys k JOIN TurnLedger t ON t.DispatchId = k.DispatchId";

        /// <summary>
        /// Keys of every turn in one task phase, open or closed and revoked or not, in binding
        /// order.
        /// </summary>
        public IReadOnlyList<TurnKeyBinding> ListPhaseKeys(int taskNumber, int phaseNumber) => QueryKeys(
            "SELECT " + KeyColumns + " " + KeyJoin + " WHERE t.TaskNumber=@t AND t.PhaseNumber=@p ORDER BY k.BoundAt;",
            new { t = taskNumber, p = phaseNumber });

        /// <summary>
        /// Every key ever bound to one dispatch, including revoked ones, in binding order; a blank
        /// id returns an empty list without opening a connection.
        /// </summary>
        public IReadOnlyList<TurnKeyBinding> ListTurnKeys(string dispatchId) => string.IsNullOrWhiteSpace(dispatchId) ? [] : QueryKeys(
            "SELECT k.DispatchId, k.KeyId, k.BoundAt, k.RevokedAt, t.Project, t.TaskNumber, t.PhaseNumber, t.Lane, t.ClosedAt FROM TurnKeys k JOIN TurnLedger t ON t.DispatchId = k.DispatchId WHERE k.DispatchId=@id ORDER BY k.BoundAt;",
            new { id = dispatchId });

        /// <summary>
        /// Keys of open turns only; revoked keys are still included and carry their RevokedAt.
        /// </summary>
        public IReadOnlyList<TurnKeyBinding> ListOpenTurnKeys() => QueryKeys(
            "SELECT k.DispatchId, k.KeyId, k.BoundAt, k.RevokedAt, t.Project, t.TaskNumber, t.PhaseNumber, t.Lane, t.ClosedAt FROM TurnKeys k JOIN TurnLedger t ON t.DispatchId = k.DispatchId WHERE t.ClosedAt IS NULL ORDER BY k.BoundAt;",
            null);

        /// <summary>
        /// Every binding of the trimmed key is stamped, but only once: an existing RevokedAt is
        /// kept, so the first revocation time stands. Blank keys are ignored.
        /// </summary>
        public void MarkKeyRevoked(string keyId, DateTimeOffset revokedAt)
        {
            if (string.IsNullOrWhiteSpace(keyId)) return;
            using var db = Open();
            db.Execute("UPDATE TurnKeys SET RevokedAt=@At WHERE KeyId=@KeyId AND RevokedAt IS NULL;",
                new { KeyId = keyId.Trim(), At = Stamp(revokedAt) });
        }

        /// <summary>
        /// Opens a connection per call and materializes the list before it is disposed.
        /// </summary>
        private IReadOnlyList<TurnKeyBinding> QueryKeys(string sql, object? args)
        {
            using var db = Open();
            return db.Query<KeyRow>(sql, args).Select(r => r.ToBinding()).ToList();
        }

        /// <summary>
        /// ToBinding passes true as its last argument when ClosedAt is blank, that is, when the
        /// turn is still open.
        /// </summary>
        private sealed class KeyRow
        {
            public string DispatchId { get; init; } = "";
            public string KeyId { get; init; } = "";
            public string BoundAt { get; init; } = "";
            public string? RevokedAt { get; init; }
            public string Project { get; init; } = "";
            public int? TaskNumber { get; init; }
            public int? PhaseNumber { get; init; }
            public string Lane { get; init; } = "";
            public string? ClosedAt { get; init; }
            public TurnKeyBinding ToBinding() => new(DispatchId, KeyId, DateTimeOffset.Parse(BoundAt, CultureInfo.InvariantCulture),
                string.IsNullOrWhiteSpace(RevokedAt) ? null : DateTimeOffset.Parse(RevokedAt, CultureInfo.InvariantCulture),
                Project, TaskNumber, PhaseNumber, Lane, string.IsNullOrWhiteSpace(ClosedAt));
        }

        public TurnLedgerEntry? FindCounterpart(int taskNumber, int phaseNumber, string lane)
        {
            // Returns the newest turn in the same task and phase whose lane differs from the given
            // one after trimming, compared without case, so a different spelling of the same lane
            // is not taken as a counterpart. A blank lane returns null.
            if (string.IsNullOrWhiteSpace(lane)) return null;
            using var db = Open();
            var row = db.QueryFirstOrDefault<Row>(
                "SELECT " + Columns + " FROM TurnLedger\nWHERE TaskNumber=@t AND PhaseNumber=@p AND Lane <> @lane COLLATE NOCASE\n" +
                "ORDER BY CreatedAt DESC LIMIT 1;", new { t = taskNumber, p = phaseNumber, lane = lane.Trim() });
            return row?.ToEntry();
        }

        public PhaseArea? FindPhaseArea(int taskNumber, int phaseNumber)
        {
            // When no row matches, Dapper yields the default tuple, so FromColumns is called with
            // two nulls rather than this method returning null itself.
            using var db = Open();
            // The latest turn that carried a recorded area is the phase's evidence; a turn born before 0027
            // (both columns NULL) is skipped rather than read as a declared empty area.
            var row = db.QueryFirstOrDefault<(string? AreaSource, string? AreaKey)>(
                "SELECT AreaSource, AreaKey FROM TurnLedger\n" +
                "WHERE TaskNumber=@t AND PhaseNumber=@p AND AreaSource IS NOT NULL\n" +
                "ORDER BY CreatedAt DESC LIMIT 1;", new { t = taskNumber, p = phaseNumber });
            return PhaseArea.FromColumns(row.AreaSource, row.AreaKey);
        }

        public IReadOnlyList<string> ListPhaseWriterLanes(int taskNumber, int phaseNumber)
        {
            // GROUP BY makes each lane appear once however many 'do' turns it ran, and
            // MIN(CreatedAt) ranks it by its earliest one.
            using var db = Open();
            // Writer turns only (intent 'do'), in the order those lanes first drove the coworker.
            return db.Query<string>(
                "SELECT Lane FROM TurnLedger\n" +
                "WHERE TaskNumber=@t AND PhaseNumber=@p AND Intent=@intent\n" +
                "GROUP BY Lane ORDER BY MIN(CreatedAt);", new { t = taskNumber, p = phaseNumber, intent = "do" })
                .ToList();
        }

        public IReadOnlyList<TurnLedgerEntry> ListPhaseTurns(int taskNumber, int phaseNumber)
        {
            // All turns of one task phase, oldest first.
            using var db = Open();
            return db.Query<Row>(
                    "SELECT " + Columns + " FROM TurnLedger WHERE TaskNumber=@t AND PhaseNumber=@p ORDER BY CreatedAt;", new { t = taskNumber, p = phaseNumber })
                .Select(r => r.ToEntry())
                .ToList();
        }

        public TurnLedgerEntry? Find(string turnId)
        {
            // A blank id returns null; otherwise ByEitherId lets one call accept either a turn or
            // a dispatch id, preferring a TurnId match.
            if (string.IsNullOrWhiteSpace(turnId)) return null;
            using var db = Open();
            return db.QueryFirstOrDefault<Row>(
                "SELECT " + Columns + " FROM TurnLedger " + ByEitherId + ";", new { id = turnId })?.ToEntry();
        }

        public TurnLedgerEntry? FindLatestSessionInWorktree(string worktreePath)
        {
            // A path that normalizes to empty returns null before any connection is opened.
            var wanted = TurnWorktreeKey.Normalize(worktreePath);
            if (wanted.Length == 0) return null;
            // Streaming unbuffered lets FirstOrDefault stop at the newest row whose normalized
            // path matches instead of materializing every session row.
            using var db = Open();
            // A Conductor's turn set is small; rows carry paths under platform-specific spelling, and
            // normalisation happens in .NET (there is no shared collation semantics for that in SQL).
            return db.Query<Row>(LatestSessionsSql, buffered: false).Select(r => r.ToEntry())
                .FirstOrDefault(e => TurnWorktreeKey.Normalize(e.WorktreePath) == wanted);
        }

        public IReadOnlyList<TurnWorktreeUse> ListWorktreeUse()
        {
            // For each non-empty worktree path, the latest of each turn's close time, or its
            // creation time while open; MAX works on the text because Stamp writes uniform UTC
            // strings. Paths are grouped as stored, without the normalization
            // FindLatestSessionInWorktree applies.
            using var db = Open();
            return db.Query<(string Path, string At)>(
                    "SELECT WorktreePath, MAX(COALESCE(ClosedAt, CreatedAt)) FROM TurnLedger\n" +
                    "WHERE WorktreePath <> '' GROUP BY WorktreePath;")
                .Select(r => new TurnWorktreeUse(r.Path, DateTimeOffset.Parse(r.At, CultureInfo.InvariantCulture)))
                .ToList();
        }

        public IReadOnlyDictionary<string, TurnLedgerEntry> FindMany(IEnumerable<string> ids)
        {
            // Blank ids are dropped and duplicates collapse in an ordinal set; with none left, the
            // empty dictionary returns without a query.
            var wanted = ids.Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.Ordinal);
            var found = new Dictionary<string, TurnLedgerEntry>(StringComparer.Ordinal);
            if (wanted.Count == 0) return found;
            using var db = Open();
            // A wanted value may name a dispatch or a turn; the entry is keyed by whichever it matched.
            var candidates = db.Query<Row>(
                "SELECT " + Columns + " FROM TurnLedger WHERE TurnId IN @ids OR DispatchId IN @ids;", new { ids = wanted.ToList() })
                .Select(r => r.ToEntry()).ToList();
            // Dispatch matches are keyed first and turn matches second, so if one value is the
            // DispatchId of one row and the TurnId of another, the TurnId row is the one kept. A
            // row found through both of its ids appears under each.
            foreach (var e in candidates.Where(e => wanted.Contains(e.DispatchId))) found[e.DispatchId] = e;
            foreach (var e in candidates.Where(e => e.TurnId is not null && wanted.Contains(e.TurnId))) found[e.TurnId!] = e;
            return found;
        }

        public IReadOnlyList<TurnLedgerEntry> ListOpen()
        {
            using var db = Open();
            // Open turns, newest first, through the shared OpenSql.
            return db.Query<Row>(OpenSql).Select(r => r.ToEntry()).ToList();
        }

        // ───────── phase resolutions ─────────

        private sealed record ResolutionRow(
            string Project, long TaskNumber, long ResolutionPhase, long OriginalPhase,
            string OriginalCommit, string BaseCommit, string WorktreePath, string ConflictedFiles,
            string AppliedAt, string? CarriedCommit, string? CarriedAt)
        {
            /// <summary>
            /// SQLite integers arrive as long and are narrowed to int. ConflictedFiles is stored
            /// newline-joined and split back with empty entries removed, so an empty list
            /// round-trips through an empty string.
            /// </summary>
            public PhaseResolution ToResolution() => new(
                Project, (int)TaskNumber, (int)ResolutionPhase, (int)OriginalPhase,
                OriginalCommit, BaseCommit, WorktreePath,
                ConflictedFiles.Split('\n', StringSplitOptions.RemoveEmptyEntries),
                Parse(AppliedAt), CarriedCommit, CarriedAt is null ? null : Parse(CarriedAt));

            /// <summary>
            /// RoundtripKind keeps the offset written by Stamp when the text is read back.
            /// </summary>
            private static DateTimeOffset Parse(string value) => DateTimeOffset.Parse(
                value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        /// <summary>
        /// Column list shared by both resolution reads so ResolutionRow's constructor parameters
        /// bind by name.
        /// </summary>
        private const string ResolutionColumns =
            "Project, TaskNumber, ResolutionPhase, OriginalPhase, OriginalCommit, BaseCommit, " +
            "WorktreePath, ConflictedFiles, AppliedAt, CarriedCommit, CarriedAt";

        public PhaseResolution? FindResolution(int taskNumber, int resolutionPhase)
        {
            using var db = Open();
            // TaskNumber and ResolutionPhase together pick at most one row, the same pair the
            // upserts use as their conflict key.
            return db.QueryFirstOrDefault<ResolutionRow>(
                "SELECT " + ResolutionColumns + " FROM PhaseResolutions WHERE TaskNumber=@task AND ResolutionPhase=@phase;",
                new { task = taskNumber, phase = resolutionPhase })
                ?.ToResolution();
        }

        public IReadOnlyList<PhaseResolution> ListResolutionsOf(int taskNumber, int originalPhase)
        {
            using var db = Open();
            // Newest application first; equal AppliedAt values fall back to the higher resolution
            // phase so the order is stable.
            return db.Query<ResolutionRow>(
                "SELECT " + ResolutionColumns + " FROM PhaseResolutions\n" +
                "WHERE TaskNumber=@task AND OriginalPhase=@phase ORDER BY AppliedAt DESC, ResolutionPhase DESC;",
                new { task = taskNumber, phase = originalPhase })
                .Select(r => r.ToResolution()).ToList();
        }

        // The attach-time upsert leaves a carried resolution's provenance untouched: a Conductor
        // re-attaching the original phase must not erase the proof that its resolution already carried.
        public bool RecordResolution(PhaseResolution resolution)
        {
            // A new pair is inserted uncarried. An existing uncarried pair is overwritten with the
            // new attach data; an existing carried pair fails the DO UPDATE's WHERE, changes
            // nothing and returns false.
            using var db = Open();
            return db.Execute(
                "INSERT INTO PhaseResolutions (Project, TaskNumber, ResolutionPhase, OriginalPhase, OriginalCommit, BaseCommit, WorktreePath, ConflictedFiles, AppliedAt, CarriedCommit, CarriedAt)\n" +
                "VALUES (@Project, @TaskNumber, @ResolutionPhase, @OriginalPhase, @OriginalCommit, @BaseCommit, @WorktreePath,\n" +
                "        @ConflictedFiles, @AppliedAt, NULL, NULL)\n" +
                "ON CONFLICT (TaskNumber, ResolutionPhase) DO UPDATE SET\n" +
                "    Project=excluded.Project, OriginalPhase=excluded.OriginalPhase, OriginalCommit=excluded.OriginalCommit,\n" +
                "    BaseCommit=excluded.BaseCommit, WorktreePath=excluded.WorktreePath,\n" +
                "    ConflictedFiles=excluded.ConflictedFiles, AppliedAt=excluded.AppliedAt\n" +
                "WHERE PhaseResolutions.CarriedCommit IS NULL;",
                new
                {
                    resolution.Project, resolution.TaskNumber, resolution.ResolutionPhase,
                    resolution.OriginalPhase, resolution.OriginalCommit, resolution.BaseCommit,
                    resolution.WorktreePath, ConflictedFiles = string.Join('\n', resolution.ConflictedFiles),
                    AppliedAt = Stamp(resolution.AppliedAt),
                }) == 1;
        }

        /// <summary>
        /// Marks a carried resolution with the commit that now holds it. The guarded update is the
        /// immutability guarantee: a real second mark is declined rather than overwriting the first
        /// proof.
        /// </summary>
        public bool MarkResolutionCarried(int taskNumber, int resolutionPhase, string carriedCommit, DateTimeOffset carriedAt)
        {
            // Returns false both when the pair does not exist and when it is already carried,
            // since either way no row matches.
            using var db = Open();
            return db.Execute(
                "UPDATE PhaseResolutions SET CarriedCommit=@commit, CarriedAt=@at\n" +
                "WHERE TaskNumber=@task AND ResolutionPhase=@phase AND CarriedCommit IS NULL;",
                new { task = taskNumber, phase = resolutionPhase, commit = carriedCommit, at = Stamp(carriedAt) }) == 1;
        }

        /// <summary>
        /// Declares a carriage born carried in one atomic write. The guarded insert keeps a repeated
        /// trigger idempotent rather than failing the close.
        /// </summary>
        public bool RecordCarriedResolution(PhaseResolution resolution)
        {
            // Validation runs before the connection opens. If the pair already exists, carried or
            // not, DO NOTHING leaves it as it is and false returns, so the first record stays.
            if (resolution.CarriedCommit is null || resolution.CarriedAt is null)
                throw new ArgumentException("A declared carriage is born carried: CarriedCommit and CarriedAt are required.", nameof(resolution));
            using var db = Open();
            return db.Execute(
                "INSERT INTO PhaseResolutions (Project, TaskNumber, ResolutionPhase, OriginalPhase, OriginalCommit, BaseCommit, WorktreePath, ConflictedFiles, AppliedAt, CarriedCommit, CarriedAt)\n" +
                "VALUES (@Project, @TaskNumber, @ResolutionPhase, @OriginalPhase, @OriginalCommit, @BaseCommit, @WorktreePath,\n" +
                "        @ConflictedFiles, @AppliedAt, @CarriedCommit, @CarriedAt)\n" +
                "ON CONFLICT (TaskNumber, ResolutionPhase) DO NOTHING;",
                new
                {
                    resolution.Project, resolution.TaskNumber, resolution.ResolutionPhase,
                    resolution.OriginalPhase, resolution.OriginalCommit, resolution.BaseCommit,
                    resolution.WorktreePath, ConflictedFiles = string.Join('\n', resolution.ConflictedFiles),
                    AppliedAt = Stamp(resolution.AppliedAt), resolution.CarriedCommit, CarriedAt = Stamp(resolution.CarriedAt.Value),
                }) == 1;
        }

        /// <summary>
        /// Maps an entry to the insert parameters: dates become Stamp text, absent dates become
        /// NULL, and object-valued fields become JSON text with the shared options.
        /// </summary>
        private static object ToRow(TurnLedgerEntry e) => new
        {
            DispatchId = e.DispatchId,
            TurnId = e.TurnId,
            SessionName = e.SessionName,
            SessionId = e.SessionId,
            Project = e.Project,
            TaskNumber = e.TaskNumber,
            PhaseNumber = e.PhaseNumber,
            Lane = e.Lane,
            Target = e.Target,
            Intent = e.Intent,
            WorktreePath = e.WorktreePath,
            CounterpartAddress = e.CounterpartAddress,
            CoordinatorAddress = e.CoordinatorAddress,
            CreatedAt = Stamp(e.CreatedAt),
            ClosedAt = e.ClosedAt.HasValue ? Stamp(e.ClosedAt.Value) : null,
            ExecutionProfile = e.ExecutionProfile,
            Model = e.Model,
            Effort = e.Effort,
            ProfileSource = e.ProfileSource,
            ProfileEvidence = e.ProfileEvidence is null ? null : JsonSerializer.Serialize(e.ProfileEvidence, EvidenceJson),
            TaskRef = e.TaskRef,
            CoordinatorSessionId = e.CoordinatorSessionId,
            BirthOutcome = e.BirthOutcome,
            BirthNote = e.BirthNote,
            BirthMeasuredAt = e.BirthMeasuredAt.HasValue ? Stamp(e.BirthMeasuredAt.Value) : null,
            Surface = e.Surface,
            ProfileSlot = e.ProfileSlot,
            FallbackReason = e.FallbackReason,
            Catalog = e.Catalog,
            LaunchMessage = e.LaunchMessage,
            ExecutionFailure = e.ExecutionFailure,
            KeyId = e.KeyId,
            BuildJobId = e.BuildJobId,
            DispatchReviewId = e.DispatchReviewId,
            DispatchReviewResult = e.DispatchReviewResult,
            DispatchPhaseStatus = e.DispatchPhaseStatus,
            IssueRef = e.IssueRef,
            IssueWorkOrdinal = e.IssueWorkOrdinal,
            IssueWorkStage = e.IssueWorkStage,
            AreaSource = e.AreaSource,
            AreaKey = e.AreaKey,
            AreaScope = e.AreaScope,
            LaneSelection = e.LaneSelection is null ? null : JsonSerializer.Serialize(e.LaneSelection, EvidenceJson),
            SkillExclusion = e.SkillExclusion is null ? null : JsonSerializer.Serialize(e.SkillExclusion, EvidenceJson),
        };

        /// <summary>
        /// A NULL or blank trail reads as null rather than an empty list; HandOverCoordinator
        /// substitutes an empty list before appending.
        /// </summary>
        private static List<TurnCoordinatorHandoff>? Handoffs(string? json) =>
            string.IsNullOrWhiteSpace(json)
                ? null
                : JsonSerializer.Deserialize<List<TurnCoordinatorHandoff>>(json, EvidenceJson);

        /// <summary>
        /// Property names match the Columns list so Dapper binds by name; text timestamps and JSON
        /// strings are converted in ToEntry.
        /// </summary>
        private sealed class Row
        {
            public string DispatchId { get; init; } = "";
            public string? TurnId { get; init; }
            public string SessionName { get; init; } = "";
            public string? SessionId { get; init; }
            public string Project { get; init; } = "";
            public int? TaskNumber { get; init; }
            public int? PhaseNumber { get; init; }
            public string Lane { get; init; } = "";
            public string Target { get; init; } = "";
            public string Intent { get; init; } = "";
            public string WorktreePath { get; init; } = "";
            public string? CounterpartAddress { get; init; }
            public string? CoordinatorAddress { get; init; }
            public string CreatedAt { get; init; } = "";
            public string? ClosedAt { get; init; }
            public string? ExecutionProfile { get; init; }
            public string? Model { get; init; }
            public string? Effort { get; init; }
            public string? ProfileSource { get; init; }
            public string? ProfileEvidence { get; init; }
            public string? TaskRef { get; init; }
            public string? CoordinatorSessionId { get; init; }
            public string? BirthOutcome { get; init; }
            public string? BirthNote { get; init; }
            public string? BirthMeasuredAt { get; init; }
            public string? UsageStatus { get; init; }
            public string? UsageNote { get; init; }
            public string? UsageMeasuredAt { get; init; }
            public string? Surface { get; init; }
            public string? ProfileSlot { get; init; }
            public string? FallbackReason { get; init; }
            public string? Catalog { get; init; }
            public string? LaunchMessage { get; init; }
            public string? ExecutionFailure { get; init; }
            public string? KeyId { get; init; }
            public string? BuildJobId { get; init; }
            public string? ClosedBy { get; init; }
            public string? CloseArm { get; init; }
            public string? CloseReason { get; init; }
            public long? DispatchReviewId { get; init; }
            public string? DispatchReviewResult { get; init; }
            public string? DispatchPhaseStatus { get; init; }
            public string? IssueRef { get; init; }
            public int? IssueWorkOrdinal { get; init; }
            public string? IssueWorkStage { get; init; }
            public string? SkillEvidence { get; init; }
            public string? AreaSource { get; init; }
            public string? AreaKey { get; init; }
            public string? AreaScope { get; init; }
            public string? LaneSelection { get; init; }
            public string? UsageNoteCode { get; init; }
            public string? UsageNoteParams { get; init; }
            public string? CoordinatorHandoffs { get; init; }
            public string? SkillExclusion { get; init; }

            /// <summary>
            /// A NULL or blank BirthOutcome is read as 'pending', the state the birth writers test
            /// for. JSON columns deserialize with EvidenceJson, and blank JSON becomes null.
            /// </summary>
            public TurnLedgerEntry ToEntry() => new(
                DispatchId, TurnId, SessionName, SessionId, Project, TaskNumber, PhaseNumber, Lane, Target, Intent,
                WorktreePath, CounterpartAddress, CoordinatorAddress,
                DateTimeOffset.Parse(CreatedAt, CultureInfo.InvariantCulture), Time(ClosedAt),
                ExecutionProfile, Model, Effort, ProfileSource,
                string.IsNullOrWhiteSpace(ProfileEvidence) ? null : JsonSerializer.Deserialize<List<TurnProfileApplication>>(ProfileEvidence, EvidenceJson),
                TaskRef, CoordinatorSessionId,
                string.IsNullOrWhiteSpace(BirthOutcome) ? "pending" : BirthOutcome, BirthNote, Time(BirthMeasuredAt),
                UsageStatus, UsageNote, Time(UsageMeasuredAt),
                Surface, ProfileSlot, FallbackReason, Catalog, LaunchMessage, ExecutionFailure, KeyId, BuildJobId,
                ClosedBy, CloseArm, CloseReason, DispatchReviewId, DispatchReviewResult, DispatchPhaseStatus,
                IssueRef, IssueWorkOrdinal, IssueWorkStage,
                string.IsNullOrWhiteSpace(SkillEvidence) ? null : JsonSerializer.Deserialize<TurnSkillEvidence>(SkillEvidence, EvidenceJson),
                AreaSource, AreaKey, AreaScope,
                string.IsNullOrWhiteSpace(LaneSelection) ? null : JsonSerializer.Deserialize<TurnLaneSelection>(LaneSelection, EvidenceJson),
                UsageNoteCode,
                string.IsNullOrWhiteSpace(UsageNoteParams) ? null : JsonSerializer.Deserialize<Dictionary<string, object>>(UsageNoteParams, EvidenceJson),
                Handoffs(CoordinatorHandoffs),
                string.IsNullOrWhiteSpace(SkillExclusion) ? null : JsonSerializer.Deserialize<TurnSkillExclusion>(SkillExclusion, EvidenceJson));

            /// <summary>
            /// Blank text becomes null; other values are parsed from the round-trip text Stamp
            /// wrote.
            /// </summary>
            private static DateTimeOffset? Time(string? value) =>
                string.IsNullOrWhiteSpace(value) ? null : DateTimeOffset.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The INSERT ... SELECT produces a row only when the dispatch exists and is open, so
        /// ExecuteScalar returns null for a missing or closed dispatch and the method returns null.
        /// RETURNING hands back the new Id, which is read back in the same transaction to build the
        /// full signal.
        /// </summary>
        public TurnReturnSignal? RecordReturnSignal(string dispatchId, string kind, string keyId, DateTimeOffset signaledAt)
        {
            if (string.IsNullOrWhiteSpace(dispatchId) || string.IsNullOrWhiteSpace(keyId)) return null;
            return InTransaction((db, tx) =>
            {
                var id = db.ExecuteScalar<long?>(
                    "INSERT INTO TurnReturnSignals (DispatchId, Kind, SignaledAt, KeyId)\n" +
                    "SELECT DispatchId, @Kind, @At, @KeyId FROM TurnLedger WHERE DispatchId=@DispatchId AND ClosedAt IS NULL\n" +
                    "RETURNING Id;",
                    new { DispatchId = dispatchId, Kind = kind, KeyId = keyId.Trim(), At = Stamp(signaledAt) }, tx);
                if (id is null) return null;
                return db.Query<SignalRow>(
                    "SELECT Id, DispatchId, Kind, SignaledAt, KeyId, ReadAt, ReadBy FROM TurnReturnSignals WHERE Id=@id;",
                    new { id = id.Value }, tx).Select(r => r.ToSignal()).Single();
            });
        }

        /// <summary>One query for a colleague's whole surface of unread signals.</summary>
        public IReadOnlyDictionary<string, IReadOnlyList<TurnReturnSignal>> ListUnreadReturnSignals(
            IEnumerable<string> dispatchIds)
        {
            // Blank ids are dropped and duplicates removed. Every remaining id gets an entry,
            // empty when it has no unread signals, because indexing a lookup with an absent key
            // yields an empty sequence.
            var ids = dispatchIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
            if (ids.Count == 0) return new Dictionary<string, IReadOnlyList<TurnReturnSignal>>(StringComparer.Ordinal);
            using var db = Open();
            var rows = db.Query<SignalRow>(
                "SELECT Id, DispatchId, Kind, SignaledAt, KeyId, ReadAt, ReadBy FROM TurnReturnSignals WHERE DispatchId IN @ids AND ReadAt IS NULL ORDER BY Id;",
                new { ids }).Select(r => r.ToSignal()).ToLookup(s => s.DispatchId, StringComparer.Ordinal);
            return ids.ToDictionary(id => id, id => (IReadOnlyList<TurnReturnSignal>)rows[id].ToList(), StringComparer.Ordinal);
        }

        public IReadOnlyList<TurnReturnSignal> ListReturnSignals(string dispatchId)
        {
            // Every signal for one dispatch, read or unread, in insertion order.
            if (string.IsNullOrWhiteSpace(dispatchId)) return [];
            using var db = Open();
            return db.Query<SignalRow>(
                "SELECT Id, DispatchId, Kind, SignaledAt, KeyId, ReadAt, ReadBy FROM TurnReturnSignals WHERE DispatchId=@id ORDER BY Id;",
                new { id = dispatchId }).Select(r => r.ToSignal()).ToList();
        }

        /// <summary>Acknowledges a batch in one transaction; the guard makes re-acknowledgment a no-op.</summary>
        public IReadOnlyList<TurnReturnSignalAck> AckReturnSignals(
            IReadOnlyList<long> signalIds, string readBy, DateTimeOffset readAt) =>
            InTransaction((db, tx) =>
            {
                // Each id is resolved separately, so the result has one entry per requested id in
                // request order: 'not-found' with no dispatch, 'acknowledged' when this call set
                // ReadAt, 'already-read' otherwise. A duplicate id in one batch is acknowledged
                // first and reported 'already-read' the second time.
                var acks = new List<TurnReturnSignalAck>(signalIds.Count);
                foreach (var id in signalIds)
                {
                    var dispatchId = db.QuerySingleOrDefault<string>(
                        "SELECT DispatchId FROM TurnReturnSignals WHERE Id=@id;", new { id }, tx);
                    if (dispatchId is null) acks.Add(new(id, "not-found", null));
                    else
                    {
                        var changed = db.Execute(
                            "UPDATE TurnReturnSignals SET ReadAt=@at, ReadBy=@by WHERE Id=@id AND ReadAt IS NULL;",
                            new { id, at = Stamp(readAt), by = readBy }, tx) == 1;
                        acks.Add(new(id, changed ? "acknowledged" : "already-read", dispatchId));
                    }
                }
                return (IReadOnlyList<TurnReturnSignalAck>)acks;
            });

        /// <summary>
        /// Maps a TurnReturnSignals row; a blank ReadAt means the signal is still unread.
        /// </summary>
        private sealed class SignalRow
        {
            public long Id { get; init; }
            public string DispatchId { get; init; } = "";
            public string Kind { get; init; } = "";
            public string SignaledAt { get; init; } = "";
            public string KeyId { get; init; } = "";
            public string? ReadAt { get; init; }
            public string? ReadBy { get; init; }
            public TurnReturnSignal ToSignal() => new(Id, DispatchId, Kind,
                DateTimeOffset.Parse(SignaledAt, CultureInfo.InvariantCulture), KeyId,
                string.IsNullOrWhiteSpace(ReadAt) ? null : DateTimeOffset.Parse(ReadAt, CultureInfo.InvariantCulture), ReadBy);
        }

        // Per-model bucketing is replaced as one unit: re-adapting converges, and a row the adapter
        // stops reporting is not left behind as if still measured.
        public bool RecordUsage(string dispatchId, TurnUsageMeasurement measurement)
        {
            // A blank dispatch id returns false; the status update, bucket replacement and outbox
            // bump run in one transaction.
            if (string.IsNullOrWhiteSpace(dispatchId)) return false;
            return InTransaction((db, tx) => RecordUsage(db, tx, dispatchId, measurement));
        }

        /// <summary>
        /// Example: a row already 'measured' that receives an 'unmeasured' measurement matches
        /// nothing, returns false and keeps its buckets; 'partial' over 'measured', or 'measured'
        /// over 'unmeasured', does update.
        /// </summary>
        private static bool RecordUsage(IDbConnection db, IDbTransaction tx, string dispatchId, TurnUsageMeasurement measurement)
        {
            // Measured/partial facts are append-only evidence. Once either status is authoritative,
            // a later unmeasured classification may not overwrite the status or its measurement timestamp.
            var changed = db.Execute(
                "UPDATE TurnLedger SET UsageStatus=@Status, UsageNote=@Note, UsageMeasuredAt=@MeasuredAt,\n" +
                "                      UsageNoteCode=@NoteCode, UsageNoteParams=@NoteParams\n" +
                "WHERE DispatchId=@DispatchId\n" +
                "  AND NOT (@Status=@Unmeasured AND COALESCE(UsageStatus, '') IN (@Measured, @Partial));",
                new
                {
                    DispatchId = dispatchId, Status = measurement.Status, Note = measurement.Note,
                    NoteCode = measurement.NoteCoded?.Code,
                    NoteParams = measurement.NoteCoded is null ? null : JsonSerializer.Serialize(measurement.NoteCoded.Params, EvidenceJson),
                    MeasuredAt = Stamp(measurement.MeasuredAt), Unmeasured = "unmeasured",
                    Measured = "measured", Partial = "partial",
                }, tx);
            // Buckets are deleted and rewritten only after the ledger row accepted the status, so
            // an empty Rows list leaves the turn with no buckets.
            if (changed != 1) return false;
            db.Execute(
                "DELETE FROM TurnUsage WHERE DispatchId=@DispatchId;",
                new { DispatchId = dispatchId }, tx);
            foreach (var row in measurement.Rows)
                db.Execute(
                    "INSERT INTO TurnUsage\n" +
                    "    (DispatchId, Source, Model, InputTokens, OutputTokens, CacheWrite1h, CacheWrite5m, CacheRead, MessageCount)\n" +
                    "VALUES\n" +
                    "    (@DispatchId, @Source, @Model, @InputTokens, @OutputTokens, @CacheWrite1h, @CacheWrite5m, @CacheRead, @MessageCount);",
                    new
                    {
                        DispatchId = dispatchId, row.Source, row.Model, row.InputTokens, row.OutputTokens,
                        row.CacheWrite1h, row.CacheWrite5m, row.CacheRead, row.MessageCount,
                    }, tx);
            // The outbox bump takes effect only for a closed turn.
            EnqueueSummary(db, dispatchId, tx);
            return true;
        }

        public IReadOnlyList<TurnUsageRow> ListUsage(string dispatchId)
        {
            // Buckets ordered by source then model; a turn with none returns an empty list.
            if (string.IsNullOrWhiteSpace(dispatchId)) return [];
            using var db = Open();
            return db.Query<UsageRow>(
                    "SELECT Source, Model, InputTokens, OutputTokens, CacheWrite1h, CacheWrite5m, CacheRead, MessageCount\n" +
                    "FROM TurnUsage WHERE DispatchId=@DispatchId ORDER BY Source, Model;", new { DispatchId = dispatchId })
                .Select(r => r.ToRow())
                .ToList();
        }

        /// <summary>Grouped bucket reads for a batch of turns in one query.</summary>
        public IReadOnlyDictionary<string, IReadOnlyList<TurnUsageRow>> ListUsage(IEnumerable<string> dispatchIds)
        {
            // Blank ids are dropped and duplicates removed; each remaining id gets an entry, empty
            // when the lookup has no buckets for it.
            var ids = dispatchIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
            if (ids.Count == 0) return new Dictionary<string, IReadOnlyList<TurnUsageRow>>(StringComparer.Ordinal);
            using var db = Open();
            var rows = db.Query<UsageRow>(
                "SELECT DispatchId, Source, Model, InputTokens, OutputTokens, CacheWrite1h, CacheWrite5m, CacheRead, MessageCount\n" +
                "FROM TurnUsage WHERE DispatchId IN @ids ORDER BY DispatchId, Source, Model;", new { ids })
                .ToLookup(r => r.DispatchId, r => r.ToRow(), StringComparer.Ordinal);
            return ids.ToDictionary(id => id, id => (IReadOnlyList<TurnUsageRow>)rows[id].ToList(),
                StringComparer.Ordinal);
        }

        /// <summary>Live remainder: closed turns the measurement witness has never recorded, oldest first.</summary>
        public IReadOnlyList<TurnLedgerEntry> ListClosedWithoutUsage()
        {
            // Closed turns without any usage status, oldest first; once RecordUsage sets a status
            // the turn leaves this list.
            using var db = Open();
            return db.Query<Row>(ClosedWithoutUsageSql).Select(r => r.ToEntry()).ToList();
        }

        /// <summary>The shared query for the live remainder: closed, no measurement status.</summary>
        internal const string ClosedWithoutUsageSql =
            "SELECT " + Columns + " FROM TurnLedger WHERE ClosedAt IS NOT NULL AND UsageStatus IS NULL ORDER BY CreatedAt;";

        /// <summary>
        /// The attributed-fact read: turns matching the filter with their grouped buckets. The WHERE
        /// fragment is sanitized — only the five named fields map to columns, and since/until compare
        /// ClosedAt, so an open turn never matches a time-windowed read.
        /// </summary>
        public IReadOnlyList<TurnUsageFact> ListUsageFacts(TurnUsageFilter filter)
        {
            // Blank project and lane become null and others are trimmed, and times go through
            // Stamp so they compare as text with stored ClosedAt values. Both queries reuse the
            // same WHERE text and parameters: the first selects the turns by creation order, the
            // second pulls their buckets through a subquery, and each turn then gets its list,
            // empty when it has none.
            var project = string.IsNullOrWhiteSpace(filter.Project) ? null : filter.Project.Trim();
            var task = filter.TaskNumber;
            var phase = filter.PhaseNumber;
            var lane = string.IsNullOrWhiteSpace(filter.Lane) ? null : filter.Lane.Trim();
            var since = filter.Since is { } s ? Stamp(s) : null;
            var until = filter.Until is { } u ? Stamp(u) : null;
            var where = UsageWhere(project, task, phase, lane, since, until);
            using var db = Open();
            var subjects = db.Query<UsageSubjectRow>(
                    "SELECT DispatchId, TaskNumber, PhaseNumber, Lane, TaskRef, ClosedAt, UsageStatus, IssueRef, IssueWorkOrdinal FROM TurnLedger " + where + " ORDER BY CreatedAt;",
                    new { Project = project, TaskNumber = task, PhaseNumber = phase, Lane = lane, Since = since, Until = until })
                .Select(r => r.ToSubject())
                .ToList();
            var rows = db.Query<UsageRow>(
                    "SELECT DispatchId, Source, Model, InputTokens, OutputTokens, CacheWrite1h, CacheWrite5m, CacheRead, MessageCount\n" +
                    "FROM TurnUsage WHERE DispatchId IN (SELECT DispatchId FROM TurnLedger " + where + ")\n" +
                    "ORDER BY DispatchId, Source, Model;",
                    new { Project = project, TaskNumber = task, PhaseNumber = phase, Lane = lane, Since = since, Until = until })
                .ToLookup(r => r.DispatchId, r => r.ToRow(), StringComparer.Ordinal);
            return subjects.Select(t => new TurnUsageFact(t, rows[t.DispatchId].ToList())).ToList();
        }

        internal static string UsageWhere(string? project, int? taskNumber, int? phaseNumber, string? lane,
            string? since, string? until)
        {
            var clauses = new List<string>();
            if (project is not null) clauses.Add("Project=@Project");
            if (taskNumber is not null) clauses.Add("TaskNumber=@TaskNumber");
            if (phaseNumber is not null) clauses.Add("PhaseNumber=@PhaseNumber");
            if (lane is not null) clauses.Add("Lane=@Lane COLLATE NOCASE");
            if (since is not null) clauses.Add("ClosedAt IS NOT NULL AND ClosedAt >= @Since");
            if (until is not null) clauses.Add("ClosedAt IS NOT NULL AND ClosedAt < @Until");
            return clauses.Count == 0 ? "" : "WHERE " + string.Join(" AND ", clauses);
        }

        /// <summary>
        /// The narrow per-turn subject of a usage fact; a blank ClosedAt parses to null.
        /// </summary>
        private sealed class UsageSubjectRow
        {
            public string DispatchId { get; init; } = "";
            public int? TaskNumber { get; init; }
            public int? PhaseNumber { get; init; }
            public string Lane { get; init; } = "";
            public string? TaskRef { get; init; }
            public string? ClosedAt { get; init; }
            public string? UsageStatus { get; init; }
            public string? IssueRef { get; init; }
            public int? IssueWorkOrdinal { get; init; }
            public TurnUsageSubject ToSubject() => new(DispatchId, TaskNumber, PhaseNumber, Lane, TaskRef,
                string.IsNullOrWhiteSpace(ClosedAt) ? null : DateTimeOffset.Parse(ClosedAt, CultureInfo.InvariantCulture),
                UsageStatus, IssueRef, IssueWorkOrdinal);
        }

        /// <summary>
        /// One usage bucket; token counts are nullable and MessageCount is narrowed to int in
        /// ToRow.
        /// </summary>
        private sealed class UsageRow
        {
            public string DispatchId { get; init; } = "";
            public string Source { get; init; } = "";
            public string Model { get; init; } = "";
            public long? InputTokens { get; init; }
            public long? OutputTokens { get; init; }
            public long? CacheWrite1h { get; init; }
            public long? CacheWrite5m { get; init; }
            public long? CacheRead { get; init; }
            public long MessageCount { get; init; }
            public TurnUsageRow ToRow() => new(Source, Model, InputTokens, OutputTokens, CacheWrite1h, CacheWrite5m, CacheRead, (int)MessageCount);
        }
    }
}
