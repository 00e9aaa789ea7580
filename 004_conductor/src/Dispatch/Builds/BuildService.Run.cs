/*
 * Runs one queued build job through to its final record. RunCoreAsync marks the job running and
 * writes that transition. It then runs MeasureAsync under a token tied to service shutdown and,
 * when set, the timeout, and maps each way the measurement can end to a finished record with an
 * outcome and measurement class. After measuring, it releases any WSL hold and deletes the job's
 * results folder before rethrowing an unhandled fault or writing the final record. The file also
 * holds the dotnet tool-restore step and the entry point that starts an old-code measurement.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Files;
using PriroTec.Conductor.Dispatch.Verification;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Tools;
using PriroTec.Conductor.Trees;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Dispatch.Builds;

public sealed partial class BuildService : IShutdownDrain
{
    private async Task<BuildJobRecord> RunCoreAsync(BuildJobRecord queued)
    {
        BuildJobRecord current = queued with
        {
            Status = BuildJobStatus.Running,
            StartedAt = DateTimeOffset.UtcNow,
            QueuePosition = null
        };
        // When shutdown has already begun, the job closes as an Error under Condition without the
        // Running state being written or any measuring.
        if (stopping.IsCancellationRequested)
        {
            BuildJobRecord cancelled = new Measurement(current, SizeThreshold).Finish(
                BuildGateOutcome.Error,
                BuildMeasurementClass.Condition,
                StoppedNote);
            WriteFinal(cancelled);
            return cancelled;
        }
        try
        {
            store.Update(current);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Shutdown cancellation is not a transition fault; it propagates
            // to the caller.
            // Sqlite is the boundary: a statement, transaction, or busy-timeout
            // failure is an expected condition (degrade, continue). Anything
            // else is a programming error in the transition -- recorded under
            // its own code and loudly, never filed as a transient condition.
            if (ExpectedFailures.IsExpected(exception))
            {
                log.LogWarning(
                    exception,
                    "Build isi {JobId} running gecisi yazilamadi; kayit kosul sinifiyla kapatiliyor.",
                    current.Id);
                BuildJobRecord cancelled = new Measurement(current, SizeThreshold).Finish(
                    BuildGateOutcome.Error,
                    BuildMeasurementClass.Condition,
                    ConductorMessages.Text("build.note.running.unwritten",
                        ("type", exception.GetType().Name),
                        ("error", exception.Message)));
                WriteFinal(cancelled);
                return cancelled;
            }

            log.LogError(
                exception,
                "Build isi {JobId} running gecisinde programlama hatasi; kayit {Code} ile kapatiliyor.",
                current.Id,
                RunningTransitionFaultCode);
            BuildJobRecord faulted = new Measurement(current, SizeThreshold).Finish(
                BuildGateOutcome.Error,
                BuildMeasurementClass.Instrument,
                "build.running.transition.faulted: " + ConductorMessages.Text("build.note.running.fault",
                    ("type", exception.GetType().Name),
                    ("error", exception.Message)),
                CodedError.Of(RunningTransitionFaultCode,
                    ("type", exception.GetType().Name),
                    ("error", exception.Message)));
            WriteFinal(faulted);
            return faulted;
        }
        // Linked to shutdown, so the token cancels on either shutdown or the timeout; with a null
        // timeout only shutdown cancels it.
        using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        if (timeout is TimeSpan bounded)
        {
            timeoutCancellation.CancelAfter(bounded);
        }
        var measurement = new Measurement(current, SizeThreshold);
        BuildJobRecord finished;
        Exception? pending = null;
        try
        {
            // Catch order matters: shutdown also cancels the linked token, so the stopping check
            // comes first. Otherwise a shutdown mid-run would be reported as a timeout.
            try
            {
                finished = await MeasureAsync(measurement, timeoutCancellation.Token);
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
                finished = measurement.Finish(
                    BuildGateOutcome.Error,
                    BuildMeasurementClass.Condition,
                    StoppedNote);
            }
            catch (OperationCanceledException) when (timeoutCancellation.IsCancellationRequested)
            {
                finished = measurement.Finish(
                    BuildGateOutcome.Error,
                    BuildMeasurementClass.Condition,
                    ConductorMessages.Text("build.note.timeout", ("timeout", timeout)));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Disk and access errors are treated as conditions of the environment, not faults
                // of the instrument.
                finished = measurement.Finish(
                    BuildGateOutcome.Error,
                    BuildMeasurementClass.Condition,
                    ConductorMessages.Text("build.note.disk",
                        ("type", exception.GetType().Name),
                        ("error", exception.Message)));
            }
            catch (Exception exception)
            {
                // Anything else is a programming error in the instrument (reading a
                // file, parsing output, record validation). Recorded under its own
                // measurement class so it is never glossed over as an ordinary condition.
                finished = measurement.Finish(
                    BuildGateOutcome.Error,
                    BuildMeasurementClass.Instrument,
                    ConductorMessages.Text("build.note.instrument",
                        ("type", exception.GetType().Name),
                        ("error", exception.Message)));
            }
        }
        catch (Exception fault)
        {
            // Held measurement resources are released and the results folder
            // removed before the fault is rethrown.
            pending = fault;
            // finished is never read on this path, because the captured fault is rethrown below
            // before it is used.
            finished = null!;
        }
        // The hold is released and the folder removed whether the measurement finished or faulted,
        // which is why the fault is only rethrown after these steps.
        await ReleaseWslHoldAsync(measurement);

        TryDelete(Path.Combine(resultsRoot, current.Id));
        if (pending != null)
        {
            // ExceptionDispatchInfo rethrows the original exception with its original stack trace.
            ExceptionDispatchInfo.Capture(pending).Throw();
        }
        // Probe-tree removal and the repeat data apply only to a finished record. WriteFinal keeps
        // the record in memory if the store rejects it.
        finished = await RemoveProbeTreeAsync(finished);
        finished = WithRepeat(finished);
        WriteFinal(finished);
        return finished;
    }

    /// <summary>
    /// Runs dotnet tool restore in the job tree as a dependency step; the lock entry is always
    /// recorded, and the step is recorded only when one ran.
    /// </summary>
    private async Task<BuildJobRecord> RestoreToolsAsync(Measurement measurement, CancellationToken ct)
    {
        BuildJobRecord current = measurement.Job;
        BeginStep(measurement, "deps:dotnet-tool-restore");
        var restored = await trees.RestoreDotnetToolsAsync(gate, current.TreePath, measurement.Commit, ct);
        EndStep(measurement, restored.Step?.Run.ExitCode);
        measurement.Locks.Add(restored.Lock);
        if (restored.Step != null)
        {
            measurement.Steps.Add(restored.Step);
        }
        // A missing manifest hash is checked before the run's result, so it takes precedence as
        // the reason.
        if (restored.Lock.Hash == null)
        {
            return measurement.Finish(
                BuildGateOutcome.Error,
                BuildMeasurementClass.Instrument,
                ConductorMessages.Text("build.note.tools.manifest.missing", ("path", restored.Lock.Path)));
        }
        if (restored.Step?.Run is { Green: false })
        {
            return measurement.Finish(
                BuildGateOutcome.Error,
                BuildMeasurementClass.Instrument,
                ConductorMessages.Text("build.note.tools.restore.failed", ("run", restored.Step.Run.Describe())));
        }
        // Otherwise the result is null, as in the other preparation steps where null means no
        // finished record.
        return null!;
    }

    /// <summary>
    /// Old-code runs require the Verify tree kind. A blank change base is filled with the
    /// repository head read from the gate, and tests and identity are resolved before the lock,
    /// since awaits cannot run inside it.
    /// </summary>
    public async Task<BuildJobRecord> StartOldCodeAsync(BuildRequest request, CancellationToken cancellationToken)
    {
        Validate(request);
        if (request.TreeKind != BuildTreeKind.Verify)
        {
            throw TreeKindInvalid(ConductorMessages.Text("build.tree.kind.invalid#oldcode"));
        }
        if (string.IsNullOrWhiteSpace(request.ChangeBase))
        {
            request = request with
            {
                ChangeBase = await gate.ReadHeadAsync(request.RepoPath, cancellationToken)
            };
        }
        request = await ResolveOldCodeTestsAsync(request, cancellationToken);
        var (identity, identityError) = await ResolveIdentityAsync(request, cancellationToken);
        lock (shareGate)
        {
            return StartCore(request, identity, identityError);
        }
    }
}
