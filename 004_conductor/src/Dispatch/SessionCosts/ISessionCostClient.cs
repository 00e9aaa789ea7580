/*
 * Contract for sending one session's cost payload to a project, or withdrawing it by session id.
 * Both calls share a single send-result type.
 */
using PriroTec.Conductor.Dispatch.Turns;

namespace PriroTec.Conductor.Dispatch.SessionCosts;

public interface ISessionCostClient
{
    Task<TurnSummarySendResult> UpsertAsync(
        string project,
        SessionCostSessionPayload session,
        CancellationToken ct);

    Task<TurnSummarySendResult> WithdrawAsync(
        string project,
        string sessionId,
        CancellationToken ct);
}
