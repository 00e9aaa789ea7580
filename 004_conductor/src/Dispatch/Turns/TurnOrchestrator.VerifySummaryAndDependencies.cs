/*
 * Builds the preflight text for a turn: a summary of a waited-for build job, and one line per
 * upstream dependency saying whether its commit is carried into the worktree. Read failures,
 * whether of the build, the phase list or a single dependency, become message text and warnings
 * instead of exceptions. The dependency check walks the caller's chain in order and asks the
 * carriage to measure each commit against the worktree. It appends report lines and pushes
 * operational detail into the caller's warnings list. An accepted dependency that is not carried
 * stops the walk with a conflict.
 */
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    /// <summary>
    /// Waits for the build job and summarizes it. A missing or unreadable job is reported as text
    /// rather than thrown.
    /// </summary>
    public async Task<string> AwaitVerifySummaryAsync(string jobId, CancellationToken ct)
    {
        try
        {
            // A null result from the build service is reported as a missing job, not as an error.
            var build = await _buildService.WaitAsync(jobId, ct);
            return build is null
                ? ConductorMessages.Text("turn.verify.build.result#missing", [("jobId", jobId)])
                : VerifySummary(build);
        }
        catch (Exception exception) when (ExpectedFailures.IsExpected(exception))
        {
            // Only exceptions that ExpectedFailures classifies as expected become text; any other
            // exception propagates to the caller.
            return ConductorMessages.Text(
                "turn.verify.build.result#unreadable", [("jobId", jobId), ("error", exception.Message)]);
        }
    }

    /// <summary>
    /// Measures whether each dependency is carried into the worktree and returns one line per
    /// dependency; operational detail goes to <paramref name="warnings"/>. An accepted dependency
    /// that is not carried refuses the start with a conflict.
    /// </summary>
    internal static async Task<List<string>> CheckDependenciesMergedAsync(
        TurnCarriage carriage,
        int taskNumber,
        int phaseNumber,
        int? resolvesPhase,
        IReadOnlyList<PhaseSummary>? summaries,
        string? listFailure,
        IReadOnlyList<DependencyReading> chain,
        string worktreePath,
        List<string> warnings,
        CancellationToken ct)
    {
        var lines = new List<string>();

        // A null summaries list means the phase list could not be read, so listFailure must be
        // set. The chain is then skipped entirely and a single line is returned.
        if (summaries is null)
        {
            warnings.Add(ConductorMessages.Text(
                "turn.warning.upstream.preflight.list.unread", [("failure", listFailure!)]));
            return [ConductorMessages.Text("turn.preflight.chain#list.unread", [])];
        }

        // An empty chain still yields one line naming the current phase, so the caller never
        // receives an empty report.
        if (chain.Count == 0)
        {
            return [ConductorMessages.Text("turn.preflight.chain#empty", [("phase", phaseNumber)])];
        }

        foreach (var (summary, detail, failure) in chain)
        {
            // When a dependency's detail failed to load, it gets a line and a warning and is not
            // measured. The loop continues, so one bad read does not hide the other dependencies.
            if (detail is null)
            {
                lines.Add(ConductorMessages.Text(
                    "turn.preflight.dependency#unread",
                    [("phase", summary.Number), ("failure", failure!)]));
                warnings.Add(ConductorMessages.Text(
                    "turn.warning.upstream.preflight.dependency.unread",
                    [("phase", summary.Number)]));
                continue;
            }

            // Trimming makes a null or whitespace-only commit such as "  " empty. That case is
            // reported without a warning and without measuring.
            var commit = detail.GitCommit?.Trim() ?? string.Empty;
            if (commit.Length == 0)
            {
                lines.Add(ConductorMessages.Text(
                    "turn.preflight.dependency#no.commit", [("phase", summary.Number)]));
                continue;
            }

            // Both the current phase and resolvesPhase are passed so the carriage can recognise
            // resolution turns, not just plain ancestry.
            var link = await carriage.MeasureAsync(
                taskNumber, phaseNumber, resolvesPhase, summary.Number, commit, worktreePath, ct);
            switch (link.Kind)
            {
                case CarriageKind.Ancestor:
                    lines.Add(ConductorMessages.Text(
                        "turn.preflight.dependency#carried",
                        [("phase", summary.Number), ("commit", commit)]));
                    break;
                // A resolving dependency names the current phase as its resolution.
                case CarriageKind.Resolving:
                    lines.Add(ConductorMessages.Text(
                        "turn.preflight.dependency#resolving",
                        [("phase", summary.Number), ("commit", commit), ("resolution", phaseNumber)]));
                    break;
                case CarriageKind.CarriedByResolution:
                    lines.Add(ConductorMessages.Text(
                        "turn.preflight.dependency#carried.by",
                        [
                            ("phase", summary.Number),
                            ("commit", commit),
                            ("resolution", link.ResolutionPhase),
                            ("carried", link.CarriedCommit),
                        ]));
                    break;
                // The exit code goes into the report line, while the command output goes only into
                // the warning.
                case CarriageKind.Unmeasured:
                    lines.Add(ConductorMessages.Text(
                        "turn.preflight.dependency#ancestry.unmeasured",
                        [("phase", summary.Number), ("exitCode", link.ExitCode)]));
                    warnings.Add(ConductorMessages.Text(
                        "turn.warning.upstream.preflight.ancestry.unmeasured",
                        [("phase", summary.Number), ("exitCode", link.ExitCode), ("output", link.Output)]));
                    break;
                case CarriageKind.NotCarried:
                    // A null verdict means the dependency was never accepted. That is recorded as
                    // a line and a warning and the walk goes on; it does not refuse the start.
                    var verdict = TurnAcceptance.Resolve(detail, summary.HasCheckpoint);
                    if (verdict is null)
                    {
                        lines.Add(ConductorMessages.Text(
                            "turn.preflight.dependency#unaccepted",
                            [("phase", summary.Number), ("commit", commit)]));
                        warnings.Add(ConductorMessages.Text(
                            "turn.warning.upstream.preflight.dependency.unaccepted",
                            [("phase", summary.Number), ("status", detail.Status), ("commit", commit)]));
                        break;
                    }

                    var taskRef = detail.TaskContext.RefOrNumber();
                    // An open resolution for this task and dependency supplies the suggested path.
                    // Without one, the part.accept message is used instead.
                    var fix = TurnResolution.OpenPath(
                        carriage.OpenResolutionOf(taskNumber, summary.Number), taskRef, summary.Number);
                    if (fix is null)
                    {
                        fix = ConductorMessages.Text(
                            "turn.dispatch.dependency.not.merged#part.accept",
                            [
                                ("phase", phaseNumber),
                                ("dependency", summary.Number),
                                ("taskRef", taskRef),
                            ]);
                    }
                    // Throwing here ends the whole check, so the lines collected for earlier
                    // dependencies are discarded.
                    throw ConductorException.Conflict(
                        "turn.dispatch.dependency.not.merged",
                        ConductorMessages.Text(
                            "turn.dispatch.dependency.not.merged",
                            [
                                ("phase", phaseNumber),
                                ("dependency", summary.Number),
                                ("via", verdict.Via),
                                ("evidence", verdict.Evidence),
                                ("commit", commit),
                                ("worktree", worktreePath),
                                ("path", fix),
                            ]));
                default:
                    // Any CarriageKind value not handled above fails loudly rather than being
                    // silently skipped.
                    throw new InvalidOperationException($"Unknown carriage kind: {link.Kind}");
            }
        }

        return lines;
    }
}
