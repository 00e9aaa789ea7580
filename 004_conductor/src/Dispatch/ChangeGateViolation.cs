namespace PriroTec.Conductor.Dispatch;

/// <summary>Kapiyi kapatan bir ihlal.</summary>
public sealed record ChangeGateViolation(string Code, string Message);
