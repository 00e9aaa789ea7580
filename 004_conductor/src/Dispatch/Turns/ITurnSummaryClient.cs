/*
 * Contract for sending a turn summary payload for a project.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

public interface ITurnSummaryClient
{
    Task<TurnSummarySendResult> SendAsync(
        string project,
        TurnSummaryPayload payload,
        CancellationToken ct);
}
