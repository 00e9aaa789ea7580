using System;
using System.Collections.Generic;
using System.Linq;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>One recorded hand-off of a turn's coordinator: who handed over (address, session and
/// liveness), who took over, why, and when.</summary>
public sealed record TurnCoordinatorHandoff(
	string FromAddress,
	string FromSessionId,
	string FromLiveness,
	string ToAddress,
	string ToSessionId,
	string Reason,
	DateTimeOffset HandedOverAt);

/// <summary>One recorded coordinator hand-off as serialised for display. The successor fields are
/// required; the predecessor fields and the reason are optional.</summary>
public sealed record TurnHandoffView(
	string ToAddress,
	string ToSessionId,
	DateTimeOffset HandedOverAt,
	string? FromAddress = null,
	string? FromSessionId = null,
	string? FromLiveness = null,
	string? Reason = null)
{
	public static TurnHandoffView Of(TurnCoordinatorHandoff handoff) =>
		new(handoff.ToAddress, handoff.ToSessionId, handoff.HandedOverAt,
			handoff.FromAddress, handoff.FromSessionId, handoff.FromLiveness, handoff.Reason);
}

/// <summary>A hand-off as a coordinator sees it — turn identity plus the newest (current)
/// coordinator and the hand-off history.</summary>
public sealed record TurnHandedOverView(
	string DispatchId,
	string Record,
	string Project,
	string Lane,
	string CoordinatorAddress,
	string CoordinatorSessionId,
	DateTimeOffset HandedOverAt,
	IReadOnlyList<TurnHandoffView> Handoffs,
	string? TurnId = null,
	string? TaskRef = null,
	int? TaskNumber = null,
	int? PhaseNumber = null,
	string? Reason = null)
{
	/// <summary>Projects the ledger entry to the view from its most recent handoff (the current
	/// coordinator), carrying the full history for display.</summary>
	public static TurnHandedOverView Of(TurnLedgerEntry entry)
	{
		var handoffs = entry.CoordinatorHandoffs;
		var current = handoffs[handoffs.Count - 1];
		return new TurnHandedOverView(
			entry.DispatchId, entry.Address(), entry.Project, entry.Lane,
			current.ToAddress, current.ToSessionId, current.HandedOverAt,
			handoffs.Select(TurnHandoffView.Of).ToList(),
			entry.TurnId, entry.TaskRef, entry.TaskNumber, entry.PhaseNumber, current.Reason);
	}
}
