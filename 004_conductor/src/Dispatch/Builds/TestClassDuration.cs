namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Bir test sinifinin testlerinin toplam suresi (ms).</summary>
public sealed record TestClassDuration(string Class, long DurationMs);
