namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Which surface declared a per-turn physical identity binding.
/// </summary>
public sealed record TurnBindingSource(
    int PhaseNumber,
    bool Declared,
    bool InTargetRecord = false);
