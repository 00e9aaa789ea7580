/*
 * Reads turn state back for callers. It serves a paged, kind-filtered view of a turn's transcript
 * events, the phase a ledger entry is bound to, and two checks that decide whether a closed turn's
 * key is revoked. A turn is found in the live roster first and in the ledger only if the roster
 * lacks it, so a turn that has stopped can still be read once it has a turn id. Phase reads turn
 * failures other than cancellation into message text instead of throwing, and the revocation
 * checks report an unmeasured state in place of revoking.
 */
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Issues;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    public async Task<TurnEventPage> ReadTurnEventsAsync(
        string turnId,
        IEnumerable<string>? kinds,
        int? cursor = null,
        int? limit = null,
        CancellationToken ct = default)
    {
        // A null or blank id trims to empty and is rejected before any roster read.
        var id = (turnId ?? "").Trim();
        if (id.Length == 0) throw TurnErrors.IdRequired();
        var filter = TurnEventKind.ParseFilter(kinds);
        // limit defaults to EventsDefaultLimit and must lie in 1 to 100. An explicit 0 or 101 is
        // rejected rather than clamped.
        var take = limit ?? EventsDefaultLimit;
        if (take < 1 || take > 100)
            throw ConductorException.Rejected(
                "turn.events.limit.invalid",
                ConductorMessages.Text(
                    "turn.events.limit.invalid",
                    ("limit", take),
                    ("max", 100)));
        // cursor is an inclusive lower bound on event sequence numbers, and null starts at 1.
        var from = cursor ?? 1;
        if (from < 1)
            throw ConductorException.Rejected(
                "turn.events.cursor.invalid",
                ConductorMessages.Text("turn.events.cursor.invalid"));
        var (roster, _, _, _) = await _sessionHost.ReadRosterAsync(true, ct);
        var view = roster.FirstOrDefault(v => v.Id == id);
        // The ledger is searched only when no view matches, so entry is null whenever view is set.
        // The null-forgiving uses below rely on this.
        var entry = view is null ? _ledger.Find(id) : null;
        if (view is null && entry is null)
            throw TurnErrors.NotFound(id,
                ConductorMessages.Text("turn.not.found#part.where.both"),
                ConductorMessages.Text("turn.not.found#part.detail.pruned.transcript"));
        // A ledger entry without a TurnId has no transcript to load, so the conflict reports the
        // entry's birth outcome instead.
        if (view is null && entry!.TurnId is null)
            throw ConductorException.Conflict(
                "turn.events.not.born",
                ConductorMessages.Text(
                    "turn.events.not.born", ("id", id), ("birth", entry.BirthOutcome)));
        var load = view is not null
            ? await _sessionHost.LoadTranscriptAsync(view.Id, view.SessionId, view.Cwd, view.Lane, view.Target,
                ct)
            : await _sessionHost.LoadTranscriptAsync(entry!.TurnId!, entry.SessionId, entry.WorktreePath,
                entry.Lane, entry.Target, ct);
        // Any reading status other than "read" returns an empty page with zero matches, an empty
        // range and no next cursor, instead of throwing.
        if (load.Reading.Status != "read")
            return new TurnEventPage(
                id, load.Reading, 0, "", null, Array.Empty<TurnEvent>(), Array.Empty<TurnEventCount>(),
                "olculemedi",
                ConductorMessages.Text("turn.events.page#unread",
                    ("status", load.Reading.Status), ("failure", load.Reading.Failure)));
        var digest = load.Digest.Events;
        // Counts by kind are always taken from the unfiltered events, not from this filtered list.
        var matching = filter is null
            ? digest.Events
            : digest.Events.Where(e => filter.Contains(e.Kind)).ToList();
        // Example: matching sequence numbers 1 to 10, cursor 4 and limit 3 give the page 4, 5, 6
        // and the range "4-6". Since 7 exists, the next cursor is 7. A cursor of 11 gives an empty
        // page, the range "" and no next cursor.
        var page = matching.Where(e => e.Seq >= from).Take(take).ToList();
        var more = page.Count > 0 && matching.Any(e => e.Seq > page[^1].Seq);
        return new TurnEventPage(
            id,
            load.Reading,
            matching.Count,
            page.Count == 0 ? "" : $"{page[0].Seq}-{page[^1].Seq}",
            !more ? null : page[^1].Seq + 1,
            page,
            CountByKind(digest.Events),
            digest.LastStopReason,
            ConductorMessages.Text(
                    "turn.events.page#shown",
                    ("matching", matching.Count),
                    ("shown", page.Count))
                + (!more
                    ? ConductorMessages.Text("turn.events.page#part.end")
                    : ConductorMessages.Text("turn.events.page#part.more",
                        ("cursor", page[^1].Seq + 1)))
                + ConductorMessages.Text("turn.events.page#part.masked"));
    }

    public async Task<(PhaseDetail? Detail, string? Failure)> ReadTurnPhaseAsync(
        TurnLedgerEntry? entry,
        CancellationToken ct = default)
    {
        // A null entry is not a failure, so both results are null.
        if (entry is null) return (null, null);
        // Entries with any binding other than a phase return a failure that describes their
        // binding.
        if (entry.Bound() is not TurnRecordBinding.Phase binding)
            return (null, ConductorMessages.Text(
                "turn.note.close.phase.unbound", ("binding", entry.Bound().Describe())));
        try
        {
            var detail = await _taskServer.GetPhaseAsync(binding.TaskNumber, binding.PhaseNumber, ct);
            return (detail, null);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A coded exception yields its coded message, and any other exception yields
            // "TypeName: message". Cancellation is excluded by the filter and propagates.
            return (null, e is ConductorException coded
                ? coded.CodedMessage
                : $"{e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Revokes the turn's key only when TurnCloseExemption finds the phase review decided by this
    /// turn. An unreadable phase yields an unmeasured note and no revocation.
    /// </summary>
    private async Task<IReadOnlyList<string>> RevokeWhenReviewMovedAsync(
        TurnLedgerEntry entry,
        TurnRecordBinding.Phase binding,
        CancellationToken ct)
    {
        PhaseDetail detail;
        try
        {
            detail = await _taskServer.GetPhaseAsync(binding.TaskNumber, binding.PhaseNumber, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new[]
            {
                ConductorMessages.Text(
                    "turn.note.close.revoke#review.unmeasured",
                    ("error", ConductorException.Describe(e))),
            };
        }
        return TurnCloseExemption.ReviewDecidedByTurn(entry, detail)
            ? await new TurnKeyRevocation(_ledger, _laneSlots.Prepare)
                .RevokeTurnAsync(entry.DispatchId, ct)
            : new[] { ConductorMessages.Text("turn.note.close.revoke#review.kept") };
    }

    private async Task<IReadOnlyList<string>> RevokeWhenWorkClosedAsync(
        TurnLedgerEntry entry,
        TurnRecordBinding.IssueWork binding,
        CancellationToken ct)
    {
        var (work, failure) = await ReadTurnWorkAsync(entry.Project, binding, ct);
        if (work is null)
            return new[]
            {
                ConductorMessages.Text(
                    "turn.note.close.revoke#work.unmeasured", ("failure", failure)),
            };
        // A null result means revoke. A non-null result names what is still open, and the key is
        // kept.
        var open = TurnCloseExemption.WorkClosedAfterBirth(entry, work, failure);
        return open is not null
            ? new[] { ConductorMessages.Text("turn.note.close.revoke#work.kept", ("open", open)) }
            : await new TurnKeyRevocation(_ledger, _laneSlots.Prepare)
                .RevokeTurnAsync(entry.DispatchId, ct);
    }
}
