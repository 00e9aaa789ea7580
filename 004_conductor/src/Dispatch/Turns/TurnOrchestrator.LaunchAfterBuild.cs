/*
 * Runs a dispatch's launch once its verify build job finishes. It waits for the build summary,
 * composes the first message and launch command, releases the ledger entry, snapshots the current
 * roster and launches. If that launch reports a failure, it asks the lane slots for a fallback
 * profile, records the switch in the ledger and launches once more. Each caught fault or refusal
 * stamps or closes the dispatch entry and returns rather than throwing. A successful attempt goes
 * to RecordBirthAsync together with the pre-launch peer ids.
 */
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Relay;
using PriroTec.AgentCli;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    private async Task LaunchAfterBuildAsync(
        TurnVerifyLaunch pending,
        CancellationToken ct)
    {
        (string ctx, string cut, string cwd, string dir,
            TurnExecutionProfile profile, LaneLaunch launch, Func<TurnExecutionProfile, string, string> compose, Func<TurnExecutionProfile, string, LaunchCommand> launchArgs, Func<CancellationToken, Task<FallbackSite>> fallback) = pending;
        string summary;
        string message;
        LaunchCommand args;
        try
        {
            // The summary feeds the first message, the release note and every later stamp, so a
            // fault here closes the entry that awaits the build rather than stamping a launch
            // failure.
            summary = await AwaitVerifySummaryAsync(dir, ct);
            message = compose(profile, summary);
            args = launchArgs(profile, message);
        }
        catch (Exception ex) when (IsBoundaryFault(ex))
        {
            CloseAwaitingBuild(ctx,
                ConductorMessages.Text("turn.note.verify.compose.failed#release", ("jobId", dir)),
                ConductorMessages.Text("turn.note.verify.compose.failed#stamp",
                    ("jobId", dir),
                    ("fault", BoundaryFault(ex, ctx, "verify.compose"))));
            return;
        }

        // A false release ends the worker here with no stamp and no launch.
        if (!_ledger.ReleaseForLaunch(ctx,
                ConductorMessages.Text("turn.note.verify.released", ("summary", summary)), message))
            return;
        IReadOnlySet<string> priorPeers;
        LaunchAttempt attempt;
        try
        {
            // The roster is read before launching; its ids become the prior-peer set the birth
            // watch receives.
            var (snapshot, _, _, _) = await _sessionHost.ReadRosterAsync(false, ct);
            priorPeers = snapshot.Select(v => v.Id).ToHashSet(StringComparer.Ordinal);
            // Checked after the roster read and just before the launch, so an entry closed in the
            // meantime is not launched.
            if (ClosedBeforeLaunch(ctx,
                    ConductorMessages.Text("turn.note.verify.closed.before.launch#part.what.launch"),
                    summary))
                return;
            attempt = await TryLaunchAsync(args, cwd, ct);
        }
        catch (Exception ex) when (IsBoundaryFault(ex))
        {
            // Totality: an exception in this detached worker is
            // unobserved, the dispatch job never closes or stamps, and
            // the watcher believes the chain alive forever. Stamp the
            // fault and move on; never rethrow from the drain.
            StampLaunchFailure(ctx, ConductorMessages.Text("turn.note.verify.launch.threw",
                ("fault", BoundaryFault(ex, ctx, "verify.launch")), ("summary", summary)));
            return;
        }
        catch (Exception ex) when (StoppedBy(ex, ct))
        {
            // Shutdown's cooperative unwind is not a fault (8acn 57d8 b8c5).
            StampShutdownCut(ctx, cut,
                ConductorMessages.Text("turn.note.verify.job", ("summary", summary)),
                ConductorMessages.Text("turn.note.birth.shutdown#part.what.launch"));
            return;
        }

        var what = ConductorMessages.Text("turn.note.verify.job", ("summary", summary));
        var failure = attempt.Failure;
        if (failure is not null)
        {
            TurnLaneSlots? swap;
            try
            {
                swap = _laneSlots;
                // The fallback site is resolved only here, after the primary launch has reported a
                // failure.
                var step = await fallback(ct);
                var switched = await swap.SwitchToFallbackAsync(step, profile,
                    ConductorMessages.Text("turn.warning.lane.launch.fallback#part.reason.launch",
                        ("profile", profile.Describe()), ("failure", failure)), ct);
                // No fallback is available, so the primary failure is stamped as final.
                if (switched is null)
                {
                    StampLaunchFailure(ctx, ConductorMessages.Text("turn.note.verify.launch.failed",
                        ("failure", failure), ("summary", summary)));
                    return;
                }
                if (ClosedBeforeLaunch(ctx,
                        ConductorMessages.Text("turn.note.verify.closed.before.launch#part.what.fallback",
                            ("failure", failure)),
                        summary))
                    return;
                // Profile, message and command are rebuilt from the fallback profile, so both the
                // ledger row and the second launch carry the fallback's message.
                profile = switched.Profile;
                message = compose(profile, summary);
                args = launchArgs(profile, message);
                // The switch must be in the ledger before the retry; if it is not recorded, the
                // retry never runs.
                if (!_ledger.SwitchToFallback(ctx, profile, null, message,
                        _laneSlots.LaneKeyId(cwd)))
                {
                    StampLaunchFailure(ctx,
                        ConductorMessages.Text("turn.note.verify.launch.failed",
                            ("failure",
                                ConductorMessages.Text("turn.note.dispatch.fallback.unrecorded",
                                    ("reason", profile.FallbackReason))),
                            ("summary", summary)));
                    return;
                }
                attempt = await TryLaunchAsync(args, cwd, ct);
            }
            catch (Exception ex) when (IsBoundaryFault(ex))
            {
                // A fault anywhere in the fallback path is stamped under the "verify.fallback"
                // tag.
                StampLaunchFailure(ctx, ConductorMessages.Text("turn.note.verify.launch.failed",
                    ("failure", BoundaryFault(ex, ctx, "verify.fallback")), ("summary", summary)));
                return;
            }
            catch (Exception ex) when (StoppedBy(ex, ct))
            {
                StampShutdownCut(ctx, cut,
                    ConductorMessages.Text("turn.note.verify.job", ("summary", summary)),
                    ConductorMessages.Text("turn.note.birth.shutdown#part.what.fallback.launch"));
                return;
            }

            failure = attempt.Failure;
            if (failure is not null)
            {
                // A second failure is final, and no third attempt is made.
                StampLaunchFailure(ctx, ConductorMessages.Text("turn.note.verify.fallback.failed",
                    ("code", "turn.profile.fallback.failed"),
                    ("reason", profile.FallbackReason),
                    ("profile", profile.Describe()),
                    ("failure", failure),
                    ("summary", summary)));
                return;
            }
            // The birth note gains a suffix naming the fallback profile and its reason.
            what = $"{what} {ConductorMessages.Text("turn.note.verify.fallback.switched",
                ("profile", profile.Describe()), ("reason", profile.FallbackReason))}";
        }

        // Reaching this point means the last attempt had no Failure, so its Result is taken as the
        // process that ran.
        await RecordBirthAsync(new TurnBirthWatch(ctx, cut, priorPeers, attempt.Result!,
            profile, launch, cwd, what), ct);
    }
}
