/*
 * Contract for sending a build summary payload for a project.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

public interface IBuildSummaryClient
{
    Task<TurnSummarySendResult> SendAsync(
        string project,
        BuildSummaryPayload payload,
        CancellationToken ct);
}
