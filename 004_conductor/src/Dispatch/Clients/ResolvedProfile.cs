namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>
/// The tracker's resolution of one role × facets.
/// </summary>
public sealed record ResolvedProfileResult(long Id, string Role, string WorkType, string Scope, string Stack, string Status, string ModelTier);
