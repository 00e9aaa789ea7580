/*
 * Revives a worktree turn by resuming its recorded session in place. It refuses when the roster
 * lists the turn with a live host or when the lane is not free. It then refreshes the lane
 * identity, checks the identity heartbeat, records a transcript baseline and runs the resume
 * command; any failure in those launch steps revokes the refreshed identity and rethrows. Delivery
 * is then measured against that baseline. Only after that, and only when a ledger entry exists, is
 * the new key bound and the entry reopened.
 */
using PriroTec.AgentCli;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    /// <summary>
    /// Revives a transport-verified worktree through the shared authoring identity broker.
    /// </summary>
    /// <param name="turn">Worktree turn reconciled from transport evidence.</param>
    /// <param name="ctx">Caller process context.</param>
    /// <param name="body">Optional bootstrap prompt.</param>
    /// <param name="given">True when body came from the caller.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Revive report.</returns>
    public async Task<ReviveTurnReport> ReviveWorktreeTurnAsync(
        TurnView turn,
        PhaseTaskContext ctx,
        string? body,
        bool given,
        CancellationToken ct)
    {
        string worktree = turn.Cwd;
        // The ledger entry may be absent; the revive still goes ahead, and the missing entry only
        // shows up later as a warning and an unresolved wait command.
        TurnLedgerEntry? entry = _ledger.Find(turn.Id);

        (
            IReadOnlyList<TurnView> views,
            IReadOnlyList<TurnPeer> peers,
            IReadOnlyList<string> launchers,
            _
        ) = await _sessionHost.ReadRosterAsync(false, ct);

        TurnView? rosterTurn = views.FirstOrDefault(v => string.Equals(v.Id, turn.Id, StringComparison.Ordinal));

        // A turn missing from the roster, or listed with a dead host, may be revived; only a
        // listed live host blocks it.
        if (rosterTurn is not null && rosterTurn.HostAlive)
        {
            throw AlreadyLive(rosterTurn);
        }

        // Checked before any identity refresh, so a refused revive leaves nothing to revoke.
        RequireReviveLaneFree(views, _ledger.ListOpen(), launchers, worktree, turn.Id, entry?.DispatchId);

        _laneSlots.Prepare.RequireSurface(entry?.Surface);
        var refreshed = new List<string>();
        LaneIdentityRefresh? logical = await RefreshReviveIdentityAsync(
            worktree,
            entry?.Surface,
            refreshed,
            ct);

        double? heartbeatAgeHours;
        long? reviveBaseline;

        // Everything in this block runs after the identity refresh, so the catch below revokes
        // that refresh on any exception and rethrows the original one.
        try
        {
            heartbeatAgeHours = TurnEnvironment.IdentityAgeHours(turn.Cwd, _clock.GetUtcNow());

            // A null age means no identity heartbeat could be measured in the worktree; the error
            // names the .mcp.json path there.
            if (heartbeatAgeHours is null)
            {
                string identityPath = Path.Combine(turn.Cwd, ".mcp.json");
                string consequence = ConductorMessages.Text(
                    "turn.environment.identity.missing#part.consequence.revive");
                throw TurnErrors.IdentityMissing(identityPath, consequence);
            }

            LaneLaunch setup = _sessionHost.SetupForTurn(turn);

            // The transcript size before resuming is the baseline the delivery measurement below
            // compares against.
            reviveBaseline = await _sessionHost.MeasureTranscriptAsync(
                setup, turn.Cwd, turn.SessionId, ct);
            LaunchCommand launch = _sessionHost.Driver.Resume(
                setup,
                turn.SessionId,
                turn.Cwd,
                body);

            ProcessResult result = await _sessionHost.RunProcessAsync(
                launch,
                turn.Cwd,
                null,
                ct);

            // A non-success exit throws with the exit code and output tail, which the catch below
            // turns into an identity revoke before the rethrow.
            if (!result.Success)
            {
                throw ConductorException.Instrument(
                    "turn.revive.failed",
                    ConductorMessages.Text(
                        "turn.revive.failed",
                        ("exitCode", result.ExitCode),
                        ("tail", TurnSessionHost.Tail(result.Stderr, result.Stdout))));
            }
        }
        catch (Exception)
        {
            // CancellationToken.None lets the revoke run even when the failure was the caller's
            // own cancellation.
            await RevokeUnusedAsync(
                worktree,
                logical,
                CancellationToken.None);
            throw;
        }

        var launcherIds = new HashSet<string>(
            views.Select(v => v.Id),
            StringComparer.Ordinal);
        // Every roster row id, live or not, is passed as a launcher id. A delivery failure thrown
        // below is outside the try block, so no revoke runs for it.
        ReviveDelivery delivery = await MeasureReviveDeliveryAsync(
            turn,
            body,
            launcherIds,
            reviveBaseline,
            ct);

        if (delivery.Failure is { } deliveryFailure)
        {
            throw deliveryFailure;
        }

        // The inherited-settings warning is always present; the default-message warning is added
        // only when the caller gave no body.
        var warnings = new List<string>
        {
            ConductorMessages.Text("turn.warning.revive.inherited.settings")
        };
        string source = given ? "given" : "default";
        string note = given
            ? ConductorMessages.Text(
                "turn.note.revive#given",
                ("delivery", delivery.Evidence))
            : ConductorMessages.Text(
                "turn.note.revive#default",
                ("delivery", delivery.Evidence));

        if (!given)
        {
            warnings.Add(ConductorMessages.Text("turn.warning.revive.message.default"));
        }

        if (entry is null)
        {
            warnings.Add(ConductorMessages.Text(
                "turn.warning.revive.ledger.missing",
                ("turnId", turn.Id)));
        }
        else
        {
            if (logical is not null)
            {
                // A key is bound only when the refresh produced an identity; the appended note
                // then says whether Reopen changed the entry or found it already open.
                _ledger.BindKey(entry.DispatchId, logical.KeyId, _clock.GetUtcNow());
            }

            note = note + " " + (_ledger.Reopen(entry.DispatchId, _clock.GetUtcNow())
                ? ConductorMessages.Text("turn.note.revive#part.ledger.reopened", ("dispatchId", entry.DispatchId))
                : ConductorMessages.Text("turn.note.revive#part.ledger.open", ("dispatchId", entry.DispatchId)));
        }

        // heartbeatAgeHours.Value cannot throw here, because the try block throws whenever the age
        // is null.
        return new ReviveTurnReport(
            turn.Id,
            turn.SessionId,
            turn.Cwd,
            heartbeatAgeHours.Value,
            note,
            warnings,
            entry?.DispatchId,
            logical?.KeyId,
            logical?.PreviousKeyId,
            refreshed,
            delivery.Evidence,
            source,
            entry is null
                ? TurnWaitCommandSource.Unresolved(ConductorMessages.Text("turn.wait.reason#part.ledger.missing"))
                : _waitCommands.ForRecordedCoordinator(
                    entry.CoordinatorAddress,
                    entry.CoordinatorSessionId,
                    peers,
                    launchers),
            null);
    }
}
