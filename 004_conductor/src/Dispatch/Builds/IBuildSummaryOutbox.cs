/*
 * Outbox contract for build summaries: list pending items up to a limit, then mark each as sent
 * with a version and status, as failed, or as rejected with a maximum rejection count.
 */
namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Build ozeti gonderim kuyrugu (BuildSummarySender okur).</summary>
public interface IBuildSummaryOutbox
{
    IReadOnlyList<BuildSummaryOutboxItem> ListPending(int limit);

    bool MarkSent(string jobId, long version, string status, DateTimeOffset at);

    void MarkFailed(string jobId, string error, DateTimeOffset at);

    bool MarkRejected(string jobId, string error, DateTimeOffset at, int maxRejections);
}
