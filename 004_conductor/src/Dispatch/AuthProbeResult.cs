namespace PriroTec.Conductor.Dispatch;

/// <summary>Bir Claude koltugunun oturum cevabi; LoggedIn null ise karar yok, nedeni Failure'da.</summary>
public sealed record AuthProbeResult(bool? LoggedIn, string? AuthMethod, string? Failure);
