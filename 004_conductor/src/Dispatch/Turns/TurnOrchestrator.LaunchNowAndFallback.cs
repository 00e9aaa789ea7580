/*
 * Launches a dispatch's turn right away, and separately relaunches a turn mid-turn on a fallback
 * profile. LaunchDispatchNowAsync tries the primary command. On failure it asks the lane slots for
 * a fallback, records the switch in the ledger and tries once more, stamping the entry and
 * throwing when a step fails. When a launch succeeds, it hands birth recording to the birth
 * scheduler and returns a pending birth at once. LaunchMidTurnFallbackAsync reads a fresh roster
 * and launches the fallback command, turning a boundary fault into a failed LaunchAttempt instead
 * of throwing.
 */
using System.Runtime.CompilerServices;
using PriroTec.AgentCli;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Utilities;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    /// <summary>Launches and births one turn, returning the pending birth and profile.</summary>
    /// <param name="dispatchId">The dispatch ledger id to stamp.</param>
    /// <param name="sessionName">The probe tmux session name.</param>
    /// <param name="profile">The requested profile.</param>
    /// <param name="site">The fallback recovery site.</param>
    /// <param name="args">The primary launch command.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <param name="refreshed">The install report for initial target refresh.</param>
    /// <param name="warnings">Mutable warnings discovered during preflight.</param>
    /// <param name="message">The first-message text.</param>
    /// <param name="compose">Recomposes the first-message text after fallback.</param>
    /// <param name="verifySummary">The profile verification summary.</param>
    /// <param name="launchArgs">Builds launch arguments for fallback profiles.</param>
    /// <param name="roster">The pre-launch runtime roster.</param>
    private async Task<(TurnBirthReading Birth, TurnExecutionProfile Profile, string Message)> LaunchDispatchNowAsync(
        string dispatchId,
        string sessionName,
        IReadOnlyList<TurnView> roster,
        FallbackSite site,
        TurnExecutionProfile profile,
        string message,
        LaunchCommand args,
        string? verifySummary,
        Func<TurnExecutionProfile, string, string> compose,
        Func<TurnExecutionProfile, string, LaunchCommand> launchArgs,
        List<string> refreshed,
        List<string> warnings,
        CancellationToken ct)
    {
        // current tracks the profile that actually launched; it is the one returned and the one
        // given to the birth watch.
        TurnExecutionProfile current = profile;
        string worktreePath = site.WorktreePath;
        LaneLaunch laneLaunch = site.LaneLaunch;
        LaunchAttempt attempt;
        try
        {
            attempt = await this.TryLaunchAsync(args, worktreePath, ct);
            string? failure = attempt.Failure;
            if (failure is not null)
            {
                        FallbackSwitch? switched = await this._laneSlots.SwitchToFallbackAsync(
                            site,
                            current,
                            ConductorMessages.Text(
                                "turn.warning.lane.launch.fallback#part.reason.launch",
                                ("profile", current.Describe()),
                                ("failure", failure)),
                            ct);
                // With no fallback, the failure is stamped first. An exception the attempt threw
                // is then rethrown; otherwise an instrumented error carries the exit code and the
                // output tail.
                if (switched is null)
                {
                            this.StampLaunchFailure(dispatchId, failure);
                    if (attempt.Thrown is not null)
                    {
                                // ExceptionDispatchInfo rethrows the captured exception with its
                                // original stack trace intact.
                                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(attempt.Thrown).Throw();
                    }

                        throw ConductorException.Instrument(
                            "turn.dispatch.launch.failed",
                            ConductorMessages.Text(
                                "turn.dispatch.launch.failed",
                                ("exitCode", attempt.Result.ExitCode),
                                ("tail", TurnSessionHost.Tail(attempt.Result.Stderr, attempt.Result.Stdout))));
                }

                        current = switched.Profile;
                        // The refreshed targets and warnings found by the switch are appended to
                        // the caller's own lists, which the caller reads after this method
                        // returns.
                        refreshed.AddRange(switched.Refreshed);
                        warnings.AddRange(switched.Warnings);
                        message = compose(current, verifySummary);
                        args = launchArgs(current, message);
                        // The fallback must be recorded before it launches; if the ledger write
                        // fails, the entry is stamped and a ledger-write error is thrown, so no
                        // unrecorded fallback runs.
                        if (!this._ledger.SwitchToFallback(dispatchId, current, null, message, this._laneSlots.LaneKeyId(worktreePath)))
                        {
                            this.StampLaunchFailure(dispatchId, ConductorMessages.Text(
                                "turn.note.dispatch.fallback.unrecorded",
                                ("reason", current.FallbackReason)));
                    throw ConductorException.Instrument(
                        "turn.dispatch.ledger.write.failed",
                        ConductorMessages.Text(
                            "turn.dispatch.ledger.write.failed#fallback",
                            ("dispatchId", dispatchId)));
                        }

                        LaunchAttempt fallbackAttempt = await this.TryLaunchAsync(args, worktreePath, ct);
                        failure = fallbackAttempt.Failure;
                // attempt is replaced so that, if the fallback succeeds, its process result is
                // what the birth watch receives.
                attempt = fallbackAttempt;
                if (failure is not null)
                {
                    ConductorException rejected = ConductorException.Rejected(
                        "turn.profile.fallback.failed",
                        ConductorMessages.Text(
                            "turn.profile.fallback.failed#launch",
                            ("reason", current.FallbackReason),
                            ("profile", current.Describe()),
                            ("failure", failure)));
                            // The rejection's coded message is stamped, so the ledger and the
                            // thrown error carry the same text.
                            this.StampLaunchFailure(dispatchId, rejected.CodedMessage);
                            throw rejected;
                }
            }
        }
        catch (Exception fault) when (TurnOrchestrator.IsBoundaryFault(fault))
        {
                    // A boundary fault closes the entry as faulted, and the bare throw rethrows it
                    // with its stack preserved.
                    this.CloseFaultedLaunch(dispatchId, fault, "dispatch.launch");
            throw;
        }

        // The pending birth is returned at once; the real birth recording runs later on the
        // scheduler.
        var birth = PendingBirth(dispatchId, sessionName);
        // Pre-launch ids come from the roster the caller read before this method, so turns already
        // present then are excluded from the birth search.
        HashSet<string> preLaunchIds = roster.Select(v => v.Id).ToHashSet(StringComparer.Ordinal);
        // The scheduled work is detached from this call. Any exception in it is caught and closed
        // as a faulted birth, so none escapes the scheduler.
        this._birthScheduler.Run(async ct =>
        {
            try
            {
                await this.RecordBirthAsync(new TurnBirthWatch(dispatchId, sessionName, preLaunchIds, attempt.Result!, current, laneLaunch, worktreePath), ct);
            }
            catch (Exception fault)
            {
                        this.CloseFaultedBirth(dispatchId, fault, "dispatch.birth");
            }
        });
        return (birth, current, message);
    }

    /// <summary>Repairs an inline-birth failure outside the dispatch transaction.</summary>
    /// <param name="dispatchId">The dispatch id.</param>
    /// <param name="sessionName">The session name.</param>
    /// <param name="setup">The current lane setup.</param>
    /// <param name="entry">The ledger entry.</param>
    /// <param name="fallback">The active fallback profile.</param>
    /// <param name="message">The composed prompt message.</param>
    /// <param name="ct">The cancellation token.</param>
    private async Task<(IReadOnlySet<string> PreLaunchIds, LaunchAttempt Attempt)> LaunchMidTurnFallbackAsync(
        TurnLedgerEntry entry,
        LaneLaunch setup,
        TurnExecutionProfile fallback,
        string message,
        CancellationToken ct)
    {
        try
        {
            (IReadOnlyList<TurnView> refreshedRoster, _, _, _) = await this._sessionHost.ReadRosterAsync(false, ct);
            // The roster is read just before the relaunch, so the pre-launch ids reflect the turns
            // present at that moment.
            HashSet<string> preLaunchIds = refreshedRoster.Select(view => view.Id).ToHashSet(StringComparer.Ordinal);
            // The command is rebuilt from the ledger entry's own session, worktree, intent,
            // project and lane, with the fallback profile and message.
            LaunchAttempt attempt = await this.TryLaunchAsync(
                this.TurnLaunchArgs(setup, entry.SessionName, entry.WorktreePath, entry.Intent, entry.Project, entry.Lane, fallback, message, null),
                entry.WorktreePath,
                ct);
            return (preLaunchIds, attempt);
        }
        catch (Exception fault) when (TurnOrchestrator.IsBoundaryFault(fault))
        {
                // The fault becomes an attempt with no Result, a Failure text and the exception in
                // Thrown, so the caller handles it like any failed launch.
                LaunchAttempt attempt = new(
                    null,
                    ConductorMessages.Text(
                        "turn.launch.attempt#threw",
                        ("error", this.BoundaryFault(fault, entry.DispatchId, "midturn.launch"))),
                    fault);
                // An empty pre-launch set goes with the failed attempt, because no roster read is
                // known to have completed.
                return (new HashSet<string>(), attempt);
        }
    }
}
