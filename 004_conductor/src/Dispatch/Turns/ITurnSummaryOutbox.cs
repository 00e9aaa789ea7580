/*
 * Outbox for turn summaries keyed by dispatch id. It lists pending items up to a limit, marks them
 * sent, failed or rejected under a cap, enqueues closed turns, and reports status.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

public interface ITurnSummaryOutbox
{
    IReadOnlyList<TurnSummaryOutboxItem> ListPending(int limit);

    bool MarkSent(string dispatchId, long version, string status, DateTimeOffset at);

    void MarkFailed(string dispatchId, string error, DateTimeOffset at);

    bool MarkRejected(string dispatchId, string error, DateTimeOffset at, int maxRejections);

    TurnSummaryBackfillReport EnqueueClosed(DateTimeOffset at);

    TurnSummaryOutboxStatus Status();
}
