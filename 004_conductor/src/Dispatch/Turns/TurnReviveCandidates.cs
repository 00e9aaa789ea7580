/*
 * Picks the most recently created ledger turn that could be revived for a given intent and role,
 * and can render it as a warning message. Entries must match the intent, have a turn id and map to
 * the role, and are kept only if closed or if their roster view shows a host that is not alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record TurnReviveCandidate(
    string DispatchId,
    string TurnId,
    string SessionName,
    string Lane,
    string Address,
    string State,
    DateTimeOffset? ClosedAt)
{
    public const string WarningCode = "turn.warning.dispatch.revive.candidate";

    public string Warning() => ConductorMessages.Text(WarningCode,
    [
        ("dispatchId", DispatchId),
        ("turnId", TurnId),
        ("lane", Lane),
        ("address", Address),
        ("state", State),
    ]);
}

public static class TurnReviveCandidates
{
    public static TurnReviveCandidate? Find(
        IReadOnlyList<TurnLedgerEntry> phaseTurns,
        string intent,
        string role,
        IReadOnlyList<string> producerLanes,
        Func<string, string, string> roleOf,
        IReadOnlyList<TurnView> roster)
    {
        // Producer lanes are compared case-insensitively; with the "verify" intent, turns in those
        // lanes are skipped.
        var producers = producerLanes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Yields null when nothing passes; on equal CreatedAt values the earlier entry in input
        // order wins, because the descending sort is stable.
        return phaseTurns
            .Where(e => string.Equals(e.Intent, intent, StringComparison.Ordinal))
            .Where(e => !string.IsNullOrWhiteSpace(e.TurnId))
            .Where(e => intent != "verify" || !producers.Contains(e.Lane))
            .Where(e => string.Equals(roleOf(e.Project, e.Lane), role, StringComparison.OrdinalIgnoreCase))
            .Select(e => (Entry: e, State: StateOf(e, roster)))
            .Where(c => c.State is not null)
            .OrderByDescending(c => c.Entry.CreatedAt)
            .Select(c => new TurnReviveCandidate(
                c.Entry.DispatchId,
                c.Entry.TurnId!,
                c.Entry.SessionName!,
                c.Entry.Lane,
                c.Entry.Address(),
                c.State!,
                c.Entry.ClosedAt))
            .FirstOrDefault();
    }
    /// <summary>
    /// Gives "closed" for any entry with ClosedAt set, otherwise "cooled" only when a roster view
    /// with the same turn id has a host that is not alive; a missing view or a live host gives
    /// null, which drops the entry.
    /// </summary>
    private static string? StateOf(TurnLedgerEntry entry, IReadOnlyList<TurnView> roster)
    {
        if (entry.ClosedAt is not null) return "closed";
        var setView = roster.FirstOrDefault(v => string.Equals(v.Id, entry.TurnId, StringComparison.Ordinal));
        return setView is null || setView.HostAlive ? null : "cooled";
    }
}
