/*
 * Chooses or opens a lane seat for a dispatch, starts the verify build for a phase's recorded
 * commit, wraps a launch command in a result that reports failure without throwing, and attaches
 * return-delivery data to roster rows. In the build and launch paths, expected failures become
 * result messages while other exceptions propagate. When a seat is opened, selection input is
 * measured twice through the caller's callback, because opening changes the set of seats to choose
 * from.
 */
using PriroTec.AgentCli;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    public async Task<(string Source, TurnLaneSelection Seat)> SelectOrOpenSeatAsync(
        Func<Task<TurnLaneSelectionInput>> measure,
        Action<string> deriveSessionName)
    {
        var input = await measure();
        // A non-null opening means the selector wants a new seat before choosing.
        var opening = TurnLaneSelector.SeatToOpen(input);
        if (opening is not null)
        {
            // The session name is derived from the opening lane before the seat is opened.
            deriveSessionName(opening.Lane);
            // A false result means this call did not open the seat; the note then reports a race,
            // and the source falls back to the selector's own.
            var opened = _laneSlots.OpenSeat(opening);
            input = await measure();
            // Input is measured again so that selection sees the current seat set.
            var selected = TurnLaneSelector.Select(input);
            // Areas.Single() throws unless the opening names exactly one area.
            var openingNote = opened
                ? ConductorMessages.Text("turn.note.dispatch.seat#opened",
                    ("lane", opening.Lane), ("role", opening.Role),
                    ("area", opening.Areas.Single()), ("kind", opening.Kind))
                : ConductorMessages.Text("turn.note.dispatch.seat#raced",
                    ("lane", opening.Lane));
            // The first tuple element is the selected lane. The opening note is prefixed to both
            // rationale and brief, and the brief falls back to the rationale when absent.
            return (selected.Lane, new TurnLaneSelection(
                opened ? "opened" : selected.Selection.Source,
                $"{openingNote}; {selected.Selection.Rationale}")
            {
                Brief = $"{openingNote}; {selected.Selection.Brief ?? selected.Selection.Rationale}"
            });
        }
        return TurnLaneSelector.Select(input);
    }

    public async Task<TurnVerifyBuild> StartVerifyBuildAsync(PriroTec.Conductor.Dispatch.Clients.PhaseDetail phase,
        string? taskRef, int phaseNumber, string dispatchId,
        BuildRequestOrigin origin, PhaseArea area, CancellationToken ct)
    {
        var context = phase.TaskContext;
        var commit = (phase.GitCommit ?? string.Empty).Trim();
        // A blank or missing commit, or a blank app, returns only a message, with no job id and no
        // job.
        if (commit.Length == 0)
            return new(null, ConductorMessages.Text("turn.verify.build#no.commit"), null);
        if (string.IsNullOrWhiteSpace(context.App))
            return new(null, ConductorMessages.Text("turn.verify.build#no.app"), null);

        string appPath;
        string root;
        // Expected failures resolving the app path or repo root become a path-unresolved message;
        // an unmeasured root returns its own failure text instead.
        try
        {
            appPath = await _laneSlots.AppPathAsync(context, ct);
            var (measuredRoot, failure) = await _sessionHost.MeasureRepoRootAsync(appPath, ct);
            if (measuredRoot is null)
                return new(null, ConductorMessages.Text("turn.verify.build#root.unmeasured",
                    ("failure", failure)), null);
            root = measuredRoot;
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            return new(null, ConductorMessages.Text("turn.verify.build#path.unresolved",
                ("error", ex.Message)), null);
        }

        string? sourceCommit;
        try
        {
            // The head commit is best effort: an expected failure leaves it null and the build
            // still starts.
            sourceCommit = await _sessionHost.ReadHeadAsync(root, ct);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            sourceCommit = null;
        }

        BuildJobRecord job;
        try
        {
            job = await _buildService.StartMeasurementAsync(new BuildRequest(context.Project, context.App, phase.Scope,
                phase.Role, context.TaskNumber, phaseNumber, BuildTreeKind.Verify, root, null, commit,
                taskRef, null, sourceCommit, null, dispatchId, null, Origin: origin, Area: area),
                ct);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            return new(null, ConductorMessages.Text("turn.verify.build#not.started",
                ("error", ex.Message)), null);
        }
        // A job already done gets its verify summary; otherwise the message says it is waiting for
        // a build slot.
        return job.Status == BuildJobStatus.Done
            ? new(job.Id, VerifySummary(job), job)
            : new(job.Id, AwaitingBuildSlot(job.Id), job);
    }

    private async Task<LaunchAttempt> TryLaunchAsync(LaunchCommand args,
        string? worktreePath, CancellationToken ct)
    {
        try
        {
            var proc = await _sessionHost.RunProcessAsync(args, worktreePath, null, ct);
            // A non-zero exit gives the process result plus a failure text with the exit code and
            // output tail; an expected throw gives no process and keeps the exception.
            return proc.Success
                ? new(proc, null, null)
                : new(proc, $"launch exit {proc.ExitCode}: {TurnSessionHost.Tail(proc.Stderr, proc.Stdout)}", null);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            return new(null, ConductorMessages.Text("turn.launch.attempt#threw", ("error", ex.Message)), ex);
        }
    }

    public async Task<IReadOnlyList<TurnView>> WithReturnDeliveryAsync(
        IReadOnlyList<TurnView> rows, IReadOnlyDictionary<string, TurnLedgerEntry> entries,
        CancellationToken ct)
    {
        // When no row is awaiting-coordinator, the same list is returned without copying.
        if (!rows.Any(v => v.Standing == "awaiting-coordinator")) return rows;
        var result = new List<TurnView>(rows.Count);
        foreach (var view in rows)
        {
            if (view.Standing != "awaiting-coordinator")
            {
                result.Add(view);
                continue;
            }

            // A row without a ledger entry is still measured, with a null entry. Rows are measured
            // one at a time and keep their order.
            var entry = entries.GetValueOrDefault(view.Id);
            var withDelivery = view with
            {
                ReturnDelivery = await MeasureReturnAsync(view, entry, ct),
                LaneBuild = MeasureLaneBuild(entry),
            };
            result.Add(withDelivery);
        }
        return result;
    }
}
