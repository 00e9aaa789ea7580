using PriroTec.Conductor.Dispatch.Builds;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// One close fact for a dispatch, newest first when listed: durable evidence that actually hit the
/// store, kept apart from the turn row's denormalized read.
/// </summary>
public sealed record TurnCloseRow(
    DateTimeOffset ClosedAt,
    string? CloseReason,
    string? ClosedBy,
    string? CloseArm,
    DateTimeOffset? ReopenedAt);

/// <summary>
/// The turn ledger: one row per conductor dispatch, qualified by the
/// plan / task / phase / lane the dispatcher derives from the prompt.
/// </summary>
public interface ITurnLedger
{
    /// <summary>
    /// Records a turn, upserting by <see cref="TurnLedgerEntry.DispatchId"/>: a new row is
    /// inserted, or the existing row is updated — never duplicated.
    /// </summary>
    /// <returns>True when this call created the row; false when it updated an existing one.</returns>
    bool Record(TurnLedgerEntry entry);

    /// <summary>
    /// Stamps the registration-time fields onto a dispatch's row. Never writes the row itself:
    /// an unknown dispatch stamps nothing. Returns whether a row was updated.
    /// </summary>
    bool StampBirth(string dispatchId, TurnBirthStamp stamp);

    /// <summary>
    /// <see cref="StampBirth"/>, plus any close the turn drew before its row was stamped; the close
    /// lands in the same write as the stamp.
    /// </summary>
    TurnBirthStampWrite StampBirthObservingClose(string dispatchId, TurnBirthStamp stamp);

    /// <summary>
    /// Writes an explicit close onto an unborn row and no other. An already-closed row is left
    /// untouched; returns false when no such unborn row exists.
    /// </summary>
    bool MarkUnbornClosed(string dispatchId, DateTimeOffset closedAt, string? closedBy = null, string? closeReason = null);

    /// <summary>
    /// Appends one integrity note to a dispatch's free-text field.
    /// </summary>
    bool AppendBirthNote(string dispatchId, string note);

    /// <summary>
    /// Prepares the session's own row for its release: stamps the completion edge and appends the
    /// release note. Returns whether the row was released.
    /// </summary>
    /// <param name="message">
    /// When not null, overwrites <c>prompt_body</c> with this text in the same write that stamps
    /// the completion edge. Null preserves the existing <c>prompt_body</c>.
    /// </param>
    bool ReleaseForLaunch(string dispatchId, string note, string? message = null);

    /// <summary>
    /// Switches a failed turn onto a fallback execution profile and records where the turn fell
    /// over from. Returns whether the row was updated; an unknown row updates nothing.
    /// </summary>
    bool SwitchToFallback(string dispatchId, TurnExecutionProfile fallback, string? fromTurnId = null, string? message = null, string? keyId = null);

    /// <summary>
    /// Records one human-readable failure reason on a turn without changing its state or close.
    /// </summary>
    bool RecordExecutionFailure(string dispatchId, string failure);

    /// <summary>
    /// Finds the newest counterpart lane's turn for the given task / phase / lane. Null when the
    /// lane has no counterpart.
    /// </summary>
    TurnLedgerEntry? FindCounterpart(int taskNumber, int phaseNumber, string lane);

    /// <summary>
    /// Discovers the lanes that have actually posted handoffs for one task phase.
    /// </summary>
    IReadOnlyList<string> ListPhaseWriterLanes(int taskNumber, int phaseNumber);

    /// <summary>
    /// Lists the phase's newest turn row per lane, in one read. An empty list tells the caller no
    /// lane of the phase has been launched at all.
    /// </summary>
    IReadOnlyList<TurnLedgerEntry> ListPhaseTurns(int taskNumber, int phaseNumber);

    /// <summary>
    /// Finds one turn row by its id, or null when it is unknown.
    /// </summary>
    TurnLedgerEntry? Find(string turnId);

    /// <summary>
    /// Finds many turn rows by id in one batch, returned by id. Unknown ids are simply absent
    /// from the result.
    /// </summary>
    IReadOnlyDictionary<string, TurnLedgerEntry> FindMany(IEnumerable<string> ids);

    /// <summary>Lists the open turns — created and not yet closed.</summary>
    IReadOnlyList<TurnLedgerEntry> ListOpen();

    /// <summary>
    /// Finds the newest turn whose session worktree is the given path. Null when the path has
    /// no turn row.
    /// </summary>
    TurnLedgerEntry? FindLatestSessionInWorktree(string worktreePath);

    /// <summary>
    /// Lists one row per distinct session worktree path among the turns that wrote, carrying
    /// the newest writer's timestamp.
    /// </summary>
    IReadOnlyList<TurnWorktreeUse> ListWorktreeUse();

    /// <summary>
    /// Marks a turn closed at the given time. <paramref name="closedBy"/> names who closed it;
    /// <paramref name="closeArm"/> records which arm of the close guard caused the close.
    /// </summary>
    bool MarkClosed(string turnId, DateTimeOffset closedAt, string? closedBy = null, string? closeArm = null, string? closeReason = null);

    /// <summary>
    /// Clears the close on one dispatch so it is open again, stamping when it was reopened.
    /// Returns false for an unknown row.
    /// </summary>
    bool Reopen(string dispatchId, DateTimeOffset reopenedAt);

    /// <summary>
    /// Every close fact recorded against one dispatch, newest first. A dispatch never closed has
    /// none; an unknown dispatch too.
    /// </summary>
    IReadOnlyList<TurnCloseRow> ListTurnCloses(string dispatchId);

    /// <summary>
    /// Records one usage measurement against a dispatch, keyed by the message id in
    /// <see cref="TurnUsageMeasurement.MessageId"/>. Returns true when this call recorded a new
    /// measurement, false when the message id was already recorded.
    /// </summary>
    bool RecordUsage(string dispatchId, TurnUsageMeasurement measurement);

    /// <summary>
    /// Lists one dispatch's recorded usage (empty when the dispatch has none).
    /// </summary>
    IReadOnlyList<TurnUsageRow> ListUsage(string dispatchId);

    /// <summary>
    /// Lists the recorded usage for many dispatches, keyed by dispatch id. Dispatches with
    /// no recorded usage are absent from the map.
    /// </summary>
    IReadOnlyDictionary<string, IReadOnlyList<TurnUsageRow>> ListUsage(IEnumerable<string> dispatchIds);

    /// <summary>
    /// Lists the turns that closed but have no recorded usage.
    /// </summary>
    IReadOnlyList<TurnLedgerEntry> ListClosedWithoutUsage();

    /// <summary>
    /// Lists the recorded usage facts the filter selects. Empty when nothing matches.
    /// </summary>
    IReadOnlyList<TurnUsageFact> ListUsageFacts(TurnUsageFilter filter);

    /// <summary>
    /// Records the pool key a dispatch was bound to. Returns false for an unknown dispatch.
    /// </summary>
    bool BindKey(string dispatchId, string keyId, DateTimeOffset boundAt);

    /// <summary>
    /// Records a coordinator handover on a dispatch.
    /// </summary>
    bool HandOverCoordinator(string dispatchId, TurnCoordinatorHandoff handoff);

    /// <summary>
    /// Lists the open coordinator handovers from a given session.
    /// </summary>
    IReadOnlyList<TurnLedgerEntry> ListOpenHandedOverFrom(string sessionId);

    /// <summary>
    /// Lists every key binding of this task phase. Empty when no dispatch of the phase was
    /// key-bound.
    /// </summary>
    IReadOnlyList<TurnKeyBinding> ListPhaseKeys(int taskNumber, int phaseNumber);

    /// <summary>
    /// Lists every pool key ever bound to one dispatch. Empty for a turn no key ever touched.
    /// </summary>
    IReadOnlyList<TurnKeyBinding> ListTurnKeys(string dispatchId);

    /// <summary>
    /// Lists the key bindings of turns whose session has not closed yet.
    /// </summary>
    IReadOnlyList<TurnKeyBinding> ListOpenTurnKeys();

    /// <summary>
    /// Stamps one key's revocation across every turn that bound it.
    /// </summary>
    void MarkKeyRevoked(string keyId, DateTimeOffset revokedAt);

    /// <summary>
    /// Records one child-to-conductor return signal for a dispatch.
    /// </summary>
    TurnReturnSignal RecordReturnSignal(string dispatchId, string kind, string? keyId, DateTimeOffset signaledAt);

    /// <summary>
    /// Lists unread signals by dispatch, preserving each dispatch's store order.
    /// </summary>
    IReadOnlyDictionary<string, IReadOnlyList<TurnReturnSignal>> ListUnreadReturnSignals(IEnumerable<string> dispatchIds);

    /// <summary>
    /// Every return signal of one dispatch — read and unread alike.
    /// </summary>
    IReadOnlyList<TurnReturnSignal> ListReturnSignals(string dispatchId);

    /// <summary>
    /// Marks still-unread signals read and returns the acknowledgements.
    /// </summary>
    IReadOnlyList<TurnReturnSignalAck> AckReturnSignals(IReadOnlyList<long> signalIds, string readBy, DateTimeOffset readAt);

    /// <summary>
    /// Finds the resolution for a task phase. Null when absent.
    /// </summary>
    PhaseResolution? FindResolution(int taskNumber, int resolutionPhase);

    /// <summary>
    /// Lists the resolutions of an original phase. Empty when absent.
    /// </summary>
    IReadOnlyList<PhaseResolution> ListResolutionsOf(int taskNumber, int originalPhase);

    /// <summary>
    /// Records a resolution row.
    /// </summary>
    bool RecordResolution(PhaseResolution resolution);

    /// <summary>Marks one resolution carried at the given commit.</summary>
    bool MarkResolutionCarried(int taskNumber, int resolutionPhase, string carriedCommit, DateTimeOffset carriedAt);

    /// <summary>
    /// Records a carried resolution.
    /// </summary>
    bool RecordCarriedResolution(PhaseResolution resolution);

    /// <summary>
    /// Every dispatch's session-set evidence in one read.
    /// </summary>
    TurnSessionSets ListSessionSets();

    /// <summary>
    /// The session ids this dispatch's launches reported replacing.
    /// </summary>
    IReadOnlyList<string> ListReplacedSessions(string dispatchId);

    /// <summary>The recorded phase area, or null for an unknown phase. Default keeps existing implementations source-compatible.</summary>
    PhaseArea? FindPhaseArea(int taskNumber, int phaseNumber) => null;
}
