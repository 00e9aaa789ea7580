/*
 * Closes one turn by id along one of three paths. A ledger row that never got a turn is settled
 * locally. A turn the roster no longer lists is closed from its open ledger row. A roster turn is
 * closed after its transcript is loaded. A live host blocks that last path unless the close is
 * forced or the close exemption yields an arm.
 */
using PriroTec.AgentCli;
using PriroTec.Conductor.Catalog;
using PriroTec.Conductor.Dispatch.Affinity;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Close;
using PriroTec.Conductor.Dispatch.Events;
using PriroTec.Conductor.Dispatch.Exemption;
using PriroTec.Conductor.Dispatch.Facilities;
using PriroTec.Conductor.Dispatch.Slots;
using PriroTec.Conductor.Dispatch.Supervisor;
using PriroTec.Conductor.Dispatch.Turns.Continuation;
using PriroTec.Conductor.Dispatch.Turns.Envelope;
using PriroTec.Conductor.Dispatch.Turns.Preflight;
using PriroTec.Conductor.Dispatch.Turns.Rules;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Protocol;
using PriroTec.Conductor.Worker.Service;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    /// <summary>
    /// Closes <paramref name="turnId"/>. A row that never got a turn is closed locally. A turn that is
    /// missing from the roster is closed as rosterless. A turn whose host is still alive is closed only
    /// when it is forced or an exemption arm applies.
    /// </summary>
    public async Task<CloseTurnReport> CloseTurnAsync(string turnId, bool force, CancellationToken ct)
    {
        // Null or whitespace-only ids are rejected before any ledger read.
        var id = (turnId ?? "").Trim();
        if (id.Length == 0)
        {
            throw TurnErrors.IdRequired();
        }

        var row = _ledger.Find(id);
        var bornWhileCancelling = false;
        // An unborn row that is already closed is reported at once, with no roster read.
        if (row is not null && row.TurnId is null && row.ClosedAt.HasValue)
        {
            return AlreadyClosedUnborn(row, force);
        }

        if (row is not null && row.TurnId is null)
        {
            // A null result means the row gained a turn meanwhile, so the close falls through to
            // the roster path.
            var unborn = TryCloseUnbornRow(row, force);
            if (unborn is not null)
            {
                return unborn;
            }

            // The row gained a turn while it was being cancelled; re-read it.
            row = _ledger.Find(id);
            bornWhileCancelling = true;
        }

        // The roster is searched by the turn id the ledger recorded, or by the given id when no
        // row exists.
        var rosterId = row?.TurnId ?? id;
        var (turns, _, warnings, _) = await _sessionHost.ReadRosterAsync(true, ct);
        var view = turns.FirstOrDefault(t => t.Id == rosterId);
        if (view is null)
        {
            // A rosterless close needs an open row and a clean roster read. With warnings the
            // absence may come from a partial read, so not-found is thrown with those warnings
            // joined by " | ".
            if (row is not null && !row.ClosedAt.HasValue && warnings.Count == 0)
            {
                return await CloseRosterlessRowAsync(row, force, ct);
            }

            var where = ConductorMessages.Text("turn.not.found#part.where.roster");
            var detail = ConductorMessages.Text("turn.not.found#part.detail.pruned.lifecycle");
            var partial = warnings.Count > 0
                ? ConductorMessages.Text("turn.not.found#part.detail.roster.partial", ("warnings", string.Join(" | ", warnings)))
                : "";
            throw TurnErrors.NotFound(rosterId, where, detail + partial);
        }

        var transcript = await _sessionHost.LoadTranscriptAsync(view.Id, view.SessionId, view.Cwd, view.Lane, view.Target, ct);
        if (bornWhileCancelling)
        {
            // A turn born during cancellation is closed whatever its host liveness, so the
            // exemption check below is skipped.
            force = true;
        }

        TurnCloseExemptionVerdict? exemption = null;
        if (view.HostAlive && !force)
        {
            exemption = await MeasureCloseExemptionAsync(view, row, transcript, null, ct);
            if (exemption.Arm is null)
            {
                throw ConductorException.Conflict(
                    "turn.close.host.alive",
                    ConductorMessages.Text(
                        "turn.close.host.alive",
                        ("turnId", (object)view.Id),
                        ("standing", (object)view.Standing),
                        ("evidence", (object)view.Evidence),
                        ("detail", (object)exemption.Detail)),
                    null,
                    null);
            }
        }

        // The reason is derived from the birth race, the exemption arm and host liveness.
        var reason = TurnCloseReason.ForCloseTurn(bornWhileCancelling, exemption?.Arm, view.HostAlive);
        var (report, _) = await CloseMeasuredAsync(view, row, transcript, force, exemption, "close_turn", reason, ct);
        // The born-while-cancelling note is appended so the caller sees why force was applied.
        return bornWhileCancelling
            ? report with { Message = report.Message + " " + ConductorMessages.Text("turn.note.close#part.born.while.cancelling") }
            : report;
    }
}
