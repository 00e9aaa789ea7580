using PriroTec.Conductor.Dispatch.Pat;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// One key's binding to one dispatch turn: which dispatch the key is the lease of, when it was
/// bound, when it was revoked, and the lane it serves.
/// </summary>
/// <param name="DispatchId">Correlation.</param>
/// <param name="KeyId">The secret-free handle (<see cref="PatKey.KeyId"/>).</param>
/// <param name="BoundAt">When the binding was recorded.</param>
/// <param name="RevokedAt">Null while the lease is alive; set when the lease is voided.</param>
/// <param name="Project">The project the lease belongs to.</param>
/// <param name="TaskNumber">The task, or null for a dispatch no phase owns.</param>
/// <param name="PhaseNumber">The lease's phase, or null when ownerless.</param>
/// <param name="Lane">The lane granted.</param>
/// <param name="TurnOpen">Whether the dispatch's turn is still open.</param>
public sealed record TurnKeyBinding(
	string DispatchId,
	string KeyId,
	DateTimeOffset BoundAt,
	DateTimeOffset? RevokedAt,
	string Project,
	int? TaskNumber,
	int? PhaseNumber,
	string Lane,
	bool TurnOpen);
