/*
 * Exposes two MCP tools over the turn return-signal store: one lets a lane report that its turn
 * finished or is blocked, the other marks signals as read. Signalling first runs the lane access
 * check and throws its error, then hands the caller's key id to the store, which resolves the
 * turn. Acknowledging skips that check and stamps each signal with a reader name taken from the
 * caller identity. Neither tool accepts a turn or record address.
 */
using System.ComponentModel;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using ModelContextProtocol.Server;

namespace PriroTec.Conductor.Mcp;

[McpServerToolType]
public class TurnSignalTools(TurnReturnSignals signals, McpToolAccess access)
{
    /// <summary>
    /// The tool names are constants because attribute arguments must be compile-time constant
    /// expressions.
    /// </summary>
    public const string SignalTurnReturnName = "signal_turn_return";
    public const string AckTurnSignalsName = "ack_turn_signals";

    [McpServerTool(Name = SignalTurnReturnName, UseStructuredContent = true),
     Description("""
         Signals the coordinator that your turn reached a return point. The signal carries NO content: write the result,
         blocker or question to the record FIRST (phase journal, closing note, typed phase question; on an issue turn the
         work's journal and the issue), then signal. kind: finished (the work is done and its result is in the record) |
         blocked (the coordinator must act: a blocker entry, a typed question or a decision is in the record).
         YOU DO NOT CHOOSE THE TURN: there is no target, turn or record address parameter. The turn is resolved from this
         call's PAT: the open turn the lane's identity is bound to in the turn ledger; the record address comes from that
         turn's ledger row and is returned in the response.
         Response: signal_id, kind, signaled_at, dispatch_id, record_address (task_ref + phase_number, or issue_ref +
         issue_work_ordinal). Each call writes a new signal; the coordinator marks signals read one by one.
         Rejections: turn.signal.kind.invalid (kind outside the closed set) | turn.signal.turn.not.open (the identity is
         bound to no open turn) | turn.signal.turn.ambiguous (the identity is bound to more than one open turn; nothing is
         written). Identity rejections come from the lane key gate (auth.lane.pat.required | auth.lane.key.mismatch).
         Example: kind='finished'; kind='blocked'.
         Do NOT put the result in this call: there is no body field, the content lives in the record.
         Do NOT use SendMessage to return: the signal wakes the coordinator.
         """)]
    public TurnReturnSignalReceipt SignalTurnReturn(
        [Description("finished | blocked")] string kind)
    {
        // Only the error from the lane check is used and its result is discarded, so the call acts
        // purely as the identity gate before anything is written.
        var (_, error) = access.LaneTree();
        if (error is not null)
        {
            throw error.ToException();
        }

        // A null key id becomes an empty string, so Signal always receives a non-null key, and it
        // also validates kind against the closed set.
        return signals.Signal(access.Identity.KeyId ?? "", kind);
    }

    [McpServerTool(Name = AckTurnSignalsName, UseStructuredContent = true),
     Description("""
         Marks lane return signals as READ, one by one by id (the ids in the return_signals field of list_turns rows or
         GET /turns). Reading list_turns or accepting a turn does NOT mark a signal read: a signal stays unread until it
         is acknowledged here.
         Response: signals[] in the order asked -- id, status (acknowledged = this call wrote the read stamp |
         already-read = it was read before, the first stamp is kept | not-found = no signal with this id), dispatch_id.
         Rejection: turn.signal.ids.required (empty list).
         Example: signal_ids=[12]; signal_ids=[12, 13].
         Do NOT acknowledge a signal before reading the record it points to: the signal carries no content.
         """)]
    public TurnSignalAckReport AckTurnSignals(
        [Description("Signal ids to mark read (return_signals[].id)")] long[] signal_ids)
    {
        // No lane check runs here, unlike SignalTurnReturn. The empty-list rejection and the
        // per-id statuses come from Ack, not from this method.
        return signals.Ack(signal_ids, ReadBy(access.Identity));
    }

    private static string ReadBy(Auth.CallerIdentity identity)
    {
        // The reader stamp falls back from key id, to user name, to the lowercased Kind name. For
        // example, a caller with neither of the first two and a Kind named Operator would be
        // stamped "operator".
        return identity.KeyId ?? identity.UserName ?? identity.Kind.ToString().ToLowerInvariant();
    }
}
