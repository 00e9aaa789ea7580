namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// The choice the conductor is about to ask of the user: the area key that will be recorded, plus the default outcome.
/// Returned on <see cref="PhaseAreaDecision"/>.
/// </summary>
public sealed record PendingAreaChoice(string AreaKey, string DefaultOutcome);
