/*
 * Contract for local session-cost state. It holds stored transcript states per session and an
 * outbox of sessions whose costs are waiting to be sent. Saving a transcript can also enqueue it,
 * and stale sessions can be enqueued in bulk from turn session sets. Pending items are listed up
 * to a limit and then marked sent, failed, parked, or rejected under a cap on rejections. Status
 * summarizes the outbox.
 */
using PriroTec.Conductor.Dispatch.Turns;

namespace PriroTec.Conductor.Dispatch.SessionCosts;

public interface ISessionCostStore
{
    IReadOnlyDictionary<string, SessionTranscriptState> ListTranscripts();

    IReadOnlyList<SessionTranscriptState> ListSessionTranscripts(string sessionId);

    void SaveTranscript(SessionTranscriptState state, bool enqueue, DateTimeOffset at);

    int EnqueueStale(Turns.TurnSessionSets sets, string? folders, DateTimeOffset at);

    void RecordWithdrawn(string sessionId);

    void MarkParked(string sessionId, string error, DateTimeOffset at);

    IReadOnlyList<SessionCostOutboxItem> ListPending(int limit);

    bool MarkSent(string sessionId, long version, string status, string project,
        int? turnsDriven, string? folders, DateTimeOffset at);

    void MarkFailed(string sessionId, string error, DateTimeOffset at);

    bool MarkRejected(string sessionId, string error, DateTimeOffset at, int maxRejections);

    SessionCostOutboxStatus Status();
}
