namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// A human/orchestrator request to revive a closed live turn over its standing
/// resume pipe.
/// </summary>
/// <param name="Message">
/// Revival instructions. Null or blank takes the default stale-output
/// reminder.
/// </param>
public sealed record ReviveTurnRequest(string? Message = null);
