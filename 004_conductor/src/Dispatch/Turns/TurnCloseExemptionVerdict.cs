namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Why a turn's close may legitimately have no registry resolution: whether the
/// turn's wake registration is armed, exemptible, or inspection found a durable
/// record pinning its resolution. On a fold miss all three make "no resolution"
/// a terminal fact instead of a manual-cancel override.
/// </summary>
public sealed record TurnCloseExemptionVerdict(string Arm, string Detail);
