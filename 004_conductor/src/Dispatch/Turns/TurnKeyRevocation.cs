using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Voids issued leases: either every lease the turn ledger holds for a phase, or every lease
/// bound to one dispatch. Each key is revoked at its lane repo unless it is already revoked or
/// still bound to another open dispatch.
/// </summary>
public sealed class TurnKeyRevocation(ITurnLedger ledger, PrepareOrchestrator prepare)
{
	/// <summary>
	/// Revoke every lease the turn ledger holds for <c>(taskNumber, phaseNumber)</c>.
	/// </summary>
	public Task<IReadOnlyList<string>> RevokePhaseAsync(int taskNumber, int phaseNumber, CancellationToken ct)
		=> RevokeAsync(ledger.ListPhaseKeys(taskNumber, phaseNumber), ct);

	/// <summary>
	/// Revoke every lease bound to one dispatch.
	/// </summary>
	public Task<IReadOnlyList<string>> RevokeTurnAsync(string dispatchId, CancellationToken ct)
		=> RevokeAsync(ledger.ListTurnKeys(dispatchId), ct);

	/// <summary>
	/// One line per distinct key, in input order: already-revoked detail verbatim, a
	/// held-elsewhere line, the revoke outcome's detail verbatim, or a per-key failure line.
	/// A failed revoke does not stop the remaining keys.
	/// </summary>
	private async Task<IReadOnlyList<string>> RevokeAsync(IReadOnlyList<TurnKeyBinding> targets, CancellationToken ct)
	{
		var lines = new List<string>();
		if (targets.Count == 0) return lines;

		var targetTurns = targets.Select(t => t.DispatchId).ToHashSet(StringComparer.Ordinal);
		var otherOpenKeys = ledger.ListOpenTurnKeys()
			.Where(k => !targetTurns.Contains(k.DispatchId))
			.ToLookup(k => k.KeyId, StringComparer.Ordinal);

		foreach (var g in targets.GroupBy(t => t.KeyId, StringComparer.Ordinal))
		{
			var first = g.First();

			// A lease already revoked (a repeat call, or a partially-applied prior call) is
			// reported as-is.
			var already = prepare.AlreadyRevoked(g.Key);
			if (already is not null)
			{
				lines.Add(already.Detail);
				continue;
			}

			// A key still bound to another open dispatch is that dispatch's usable key;
			// revoking it here would void it, so it is reported instead.
			var owningDispatch = otherOpenKeys[g.Key].FirstOrDefault();
			if (owningDispatch is not null)
			{
				lines.Add(ConductorMessages.Text("turn.key.revoke#held.elsewhere", [
					("keyId", g.Key),
					("dispatchId", owningDispatch.DispatchId),
					("work", owningDispatch.PhaseNumber is not null ? $"F{owningDispatch.PhaseNumber}" : ConductorMessages.Text("turn.key.revoke#part.issue.work")),
					("lane", owningDispatch.Lane)]));
				continue;
			}

			var outcome = await prepare.RevokeLaneKeyAsync(first.Project, first.Lane, g.Key, ct);
			lines.Add(outcome.Revoked || outcome.AlreadyRevoked
				? outcome.Detail
				: ConductorMessages.Text("turn.key.revoke#failed", [("detail", outcome.Detail)]));
		}

		return lines;
	}
}
