namespace PriroTec.Conductor.Dispatch;

/// <summary>Kapiyi kapatmayan bir gozlem.</summary>
public sealed record ChangeGateObservation(string Code, string Message);
