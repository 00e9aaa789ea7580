namespace PriroTec.Conductor.Dispatch;

/// <summary>Bir kapsam icin cozulen seyrek koni; Absence doluysa koni yok ve nedeni bu.</summary>
public sealed record ConeResolution(string? Scope, IReadOnlyList<string> Paths, string? Absence, bool StampMissing);
