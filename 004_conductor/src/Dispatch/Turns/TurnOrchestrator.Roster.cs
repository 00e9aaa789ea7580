/*
 * Builds the turn roster report and watches a launched session come up. ListTurnsAsync reads the
 * roster, narrows it by lane, joins ledger data, appends rows that only the ledger holds, applies
 * an optional coordinator filter and picks a wait command. It then returns either every row or one
 * cooled-window page, measuring return delivery only for the rows it returns. ObserveBirthAsync
 * polls the roster a configured number of times to bind the launched session and stamps the
 * outcome as born, born-idle, ambiguous or not-confirmed.
 */
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    public async Task<TurnRosterReport> ListTurnsAsync(
        string? lane, bool includeCompleted, string? coordinator,
        CancellationToken ct,
        TurnRosterQuery? query = null, int? cooledOlderThanHours = null,
        bool measureReturnDelivery = false)
    {
        // A null query means an unpaged listing; the cooled window then comes only from
        // cooledOlderThanHours.
        var resolved = query is null ? null : TurnRosterPaging.Resolve(query);
        var (views, peers, warns, _) =
            await _sessionHost.ReadRosterCodedAsync(includeCompleted, ct, true);
        var warnings = warns.Select(w => w.Text).ToList();
        // Parts are null rather than empty when there are no warnings, matching the null warnings
        // field of the report.
        IReadOnlyList<PriroTec.Conductor.Errors.CodedPart>? warningParts =
            warns.Count > 0
                ? warns.Select(w => w.Part("warnings")).ToList()
                : null;
        // Without a lane the roster is used as is; with one, only rows whose lane matches exactly,
        // case-sensitive, remain.
        var listed = string.IsNullOrWhiteSpace(lane)
            ? views
            : views.Where(v => string.Equals(v.Lane, lane, StringComparison.Ordinal)).ToList();
        var ledger = _ledger.FindMany(listed.Select(v => v.Id));
        IReadOnlyList<TurnView> enriched = TurnRosterLedger.Enrich(listed, ledger, peers, warnings);
        // Open ledger entries get the same lane filter, so conflicts and ledger-only rows stay
        // within the requested lane.
        var open = _ledger.ListOpen().Where(e => string.IsNullOrWhiteSpace(lane) || string.Equals(e.Lane, lane, StringComparison.Ordinal)).ToList();
        // Occupancy counts as complete only while no warning has been collected; a single read
        // warning marks it incomplete.
        var conflicts = TurnLaneOccupancy.ConflictsCoded(
            TurnLaneOccupancy.Of(listed, open, warnings.Count == 0));
        var laneConflicts = conflicts.Select(c => c.Text).ToList();
        IReadOnlyList<PriroTec.Conductor.Errors.CodedPart>? laneConflictParts =
            conflicts.Select(c => c.Part("laneConflicts")).ToList();
        // Ledger-only rows are placed after all enriched roster rows, so roster order comes first
        // in the listing.
        var conductorOnly = LedgerOnlyRows(open, listed, peers, warnings);
        if (conductorOnly.Count > 0)
        {
            var arr = new TurnView[enriched.Count + conductorOnly.Count];
            var idx = 0;
            foreach (var v in enriched) arr[idx++] = v;
            foreach (var v in conductorOnly) arr[idx++] = v;
            enriched = arr;
        }
        string? badCoordinator = null;
        CodedText? coordinatorUnresolved = null;
        // The filter replaces the rows, gives a coded reason when the coordinator cannot be
        // resolved, and sets badCoordinator, which alone decides whether handed-over entries are
        // listed.
        if (!string.IsNullOrWhiteSpace(coordinator))
        {
            (enriched, var unresolved, badCoordinator) = FilterByCoordinator(
                enriched, TurnCoordinatorGate.BareAddress(coordinator), peers, warnings);
            coordinatorUnresolved = unresolved;
        }
        var coordinatorUnresolvedText = coordinatorUnresolved?.Text;
        var handedOver = badCoordinator is null
            ? null
            : _ledger.ListOpenHandedOverFrom(badCoordinator).Select(TurnHandedOverView.Of).ToList();
        // Handed-over entries stay null unless badCoordinator was set; a lane narrows them by
        // exact match.
        var scopedHandedOver = string.IsNullOrWhiteSpace(lane)
            ? handedOver
            : handedOver?.Where(
                h => string.Equals(h.Lane, lane, StringComparison.Ordinal)).ToList();
        TurnWaitCommand? waitCommand = null;
        if (!string.IsNullOrWhiteSpace(coordinator))
        {
            // Order matters. With roster warnings the rows may be incomplete, so the coordinator's
            // wait command is used without further checks. Otherwise an unset badCoordinator gives
            // an unresolved command; any non-cooled row gives the coordinator's command; failing
            // that, handed-over entries give a handed-over command; with none the command stays
            // null. With a lane filter, the row check uses the coordinator's rows across all lanes
            // of the unfiltered roster, so a live row in another lane still yields a wait command.
            if (warnings.Count > 0)
                waitCommand = _waitCommands.ForCoordinator(coordinator, peers);
            else if (badCoordinator is null)
                waitCommand = TurnWaitCommandSource.Unresolved(ConductorMessages.Text(
                    "turn.wait.reason#part.empty.list", ("resolution", coordinatorUnresolvedText)));
            else if ((string.IsNullOrWhiteSpace(lane)
                        ? enriched
                        : CoordinatorRowsInAllLanes(coordinator, views, peers, warnings))
                    .Any(v => v.Standing != "cooled"))
                waitCommand = _waitCommands.ForCoordinator(coordinator, peers);
            else if (handedOver is { Count: > 0 })
                waitCommand = TurnWaitCommandSource.HandedOver(handedOver);
        }
        // Unpaged: live and cooled counts are taken over the returned rows, after the optional
        // cooled window.
        if (resolved is null)
        {
            TurnCooledWindow? cooledWindow = null;
            if (cooledOlderThanHours is not null)
                (enriched, cooledWindow) = TurnRosterPaging.ApplyCooledWindow(
                    enriched, cooledOlderThanHours, _clock.GetUtcNow());
            var measured = measureReturnDelivery
                ? await WithReturnDeliveryAsync(enriched, ledger, ct)
                : enriched;
            var signalled = WithReturnSignals(measured, ledger);
            return new TurnRosterReport(
                signalled, laneConflicts,
                signalled.Count(v => v.HostAlive),
                signalled.Count(v => v.Standing == "cooled"),
                warnings.Count > 0 ? warnings : null,
                coordinatorUnresolvedText, null, null, cooledWindow,
                waitCommand, warningParts, laneConflictParts,
                coordinatorUnresolved?.Code, coordinatorUnresolved?.Params,
                scopedHandedOver, null);
        }
        // Paged: the cooled window is applied before paging, so the total and the live and cooled
        // counts cover every windowed row, not just the page.
        var (windowed, screen) = TurnRosterPaging.ApplyCooledWindow(
            enriched, resolved.CooledHours, _clock.GetUtcNow());
        var (page, groupPage) = TurnRosterPaging.Page(windowed, resolved);
        // Return delivery is measured on the page rows only, and only on request.
        var deliveryMeasured = measureReturnDelivery
            ? await WithReturnDeliveryAsync(page, ledger, ct)
            : page;
        return new TurnRosterReport(WithReturnSignals(deliveryMeasured, ledger), laneConflicts,
            windowed.Count(v => v.HostAlive),
            windowed.Count(v => v.Standing == "cooled"), warnings.Count > 0 ? warnings : null,
            coordinatorUnresolvedText, TurnRosterPaging.Count(windowed), groupPage,
            screen, waitCommand,
            warningParts, laneConflictParts,
            coordinatorUnresolved?.Code, coordinatorUnresolved?.Params,
            scopedHandedOver, null);
    }

    /// <summary>
    /// Dogum yoklamasi: roster en fazla ayarli deneme sayisi kadar okunur. Standing idle
    /// olmayan oturum teslim kanitliysa hemen doner; okuma basarili olup gorulmus oturum
    /// idle kaldiysa <c>born-idle</c>, hic gorulmediyse <c>not-confirmed</c> olur.
    /// </summary>
    private async Task<(TurnBirthStamp Stamp, TurnView? View)> ObserveBirthAsync(
        TurnBirthWatch watch, CancellationToken ct)
    {
        var (_, session, knownTurnIds, result, _, _, _, _) = watch;
        // At least one attempt always runs, and a negative poll interval is clamped to zero.
        var attempts = Math.Max(1, Opt.Turns.DeliveryConfirmationAttempts);
        var pollInterval = TimeSpan.FromMilliseconds(Math.Max(0, Opt.Turns.DeliveryPollIntervalMs));
        TurnView? turn = null;
        (TurnView Turn, string Via, int Attempt)? seen = null;
        var attempt = 0;
        while (attempt < attempts)
        {
            try
            {
                // There is no delay before the first read; the counter is bumped before reading,
                // so attempt numbers in stamps and logs start at 1.
                if (attempt > 0)
                    await Task.Delay(pollInterval, _clock, ct);
                attempt++;
                var (views, _, _, _) = await _sessionHost.ReadRosterAsync(false, ct);
                var binding = TurnLaunchBinding.Resolve(views, session, knownTurnIds, result.Stdout);
                var ambiguity = binding.Ambiguity;
                // An ambiguous binding ends the watch at once, without further attempts.
                if (ambiguity is not null)
                    return StampBirth("ambiguous", ConductorMessages.Text(
                        "turn.note.birth.ambiguous", ("ambiguity", ambiguity)), null);
                turn = binding.Turn;
                // An idle turn is not remembered as seen. A non-idle one with delivery evidence
                // returns at once; without evidence it is kept, and later sightings overwrite
                // earlier ones.
                if (turn is not null && turn.Standing != "idle")
                {
                    if (DeliveryEvidenced(turn))
                        return StampBorn(turn, binding.Via, attempt, string.Empty, attempts);
                    seen = (turn, binding.Via, attempt);
                }
            }
            catch (Exception exception) when (seen.HasValue && ExpectedFailures.IsExpected(exception))
            {
                // Read failures are tolerated only after a sighting and only when classed as
                // expected; before any sighting, or for other exceptions, they propagate. Example
                // with 3 attempts: attempt 1 sees a working turn without evidence, attempt 2
                // throws an expected error and is logged, attempt 3 decides the outcome.
                turn = seen.Value.Turn;
                _logger.LogWarning(exception,
                    "Dogum yoklamasi {Attempt}/{Attempts} roster okuyamadi ({DispatchId}); gorulmus oturum {TurnId} adresi duruyor.",
                    attempt, attempts, watch.DispatchId, turn.Id);
            }
            catch (Exception exception) when (seen.HasValue && StoppedBy(exception, ct))
            {
                // Cancellation after a sighting stops polling but still returns a stamp for the
                // seen turn instead of throwing.
                turn = seen.Value.Turn;
                break;
            }
        }
        // turn holds the last bound view, so a turn seen working and then read as idle ends
        // born-idle rather than born.
        if (turn?.Standing == "idle")
            return StampBirth("born-idle", ConductorMessages.Text(
                "turn.note.birth.born.idle",
                ("session", session), ("turnId", turn.Id), ("evidence", turn.Evidence)), turn);
        // A sighting without delivery evidence still counts as born, with a note giving its last
        // standing.
        if (seen is { } pending)
            return StampBorn(pending.Turn, pending.Via, pending.Attempt, ConductorMessages.Text(
                "turn.note.birth.born#part.delivery.unverified", ("standing", pending.Turn.Standing)), attempts);
        // Nothing was bound in any attempt, so the stamp quotes the tail of the launch output.
        return StampBirth("not-confirmed", ConductorMessages.Text(
            "turn.note.birth.not.confirmed",
            ("session", session), ("attempts", attempts),
            ("output", TurnSessionHost.Tail(result.Stdout, result.Stderr))), null);
    }
}
