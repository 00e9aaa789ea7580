/*
 * Resolves a turn's execution profile from its context. It also resolves a fallback, given the
 * current profile and a reason string.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

public interface ITurnExecutionProfileResolver
{
    Task<TurnExecutionProfile> ResolveAsync(
        TurnProfileContext context,
        CancellationToken ct = default);

    Task<TurnExecutionProfile> ResolveFallbackAsync(
        TurnProfileContext context,
        TurnExecutionProfile current,
        string reason,
        CancellationToken ct = default);
}
