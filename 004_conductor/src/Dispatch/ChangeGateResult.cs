namespace PriroTec.Conductor.Dispatch;

/// <summary>Degisiklik kapisinin karari.</summary>
public sealed record ChangeGateResult(
    bool Accepted,
    IReadOnlyList<ChangeGateViolation> Violations,
    IReadOnlyList<ChangeGateObservation> Observations)
{
    public bool Passed => Accepted;
}
