namespace PriroTec.Conductor.Settings.Secrets;

/// <summary>store'daki prepare lease omru override bodysi.</summary>
public sealed record PrepareLeaseBody(int? Seconds);
