/*
 * Runs a stored Screen probe run in the background. Start registers a job and queues ExecuteAsync.
 * ExecuteAsync marks the record running, calls the execution service, stores the outcome, and
 * sends progress and a final verdict to the job when one exists. All background work shares one
 * BackgroundRuns instance whose stopping token follows application shutdown, and DrainAsync waits
 * on it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Orchestration.Screens;
using PriroTec.Conductor.Hosting;
using Microsoft.Extensions.Hosting;

namespace PriroTec.Conductor.Probes;

/// <summary>The Screen verb's run executor.</summary>
public sealed class ScreenRunRunner : IShutdownDrain
{
    private readonly IProbeRunStore _runStore;
    private readonly IScreenExecutionService _execution;
    private readonly ProbeJobRegistry _jobs;
    private readonly GpuResourceLock _gpuLock;
    private readonly BackgroundRuns runs;

    public ScreenRunRunner(
        IProbeRunStore runStore,
        IScreenExecutionService execution,
        ProbeJobRegistry jobs,
        GpuResourceLock gpuLock,
        IHostApplicationLifetime? lifetime = null)
    {
        _runStore = runStore;
        _execution = execution;
        _jobs = jobs;
        _gpuLock = gpuLock;
        // Without a host lifetime the stopping token is CancellationToken.None, so runs are never
        // cancelled for shutdown.
        runs = new BackgroundRuns(lifetime?.ApplicationStopping ?? CancellationToken.None);
    }

    public Task DrainAsync(CancellationToken cancellationToken) =>
        runs.DrainAsync(cancellationToken);

    /// <summary>Register a job for a stored run and execute it in the background.
    /// </summary>
    public void Start(string runId)
    {
        try
        {
            _jobs.Create(runId);
        }
        catch (Exception failure)
        {
            // If the job cannot be registered, the run is handed to AbandonUnstarted with the
            // failure before rethrowing, and no background execution is queued.
            ProbeRunPersistence.AbandonUnstarted(_runStore, runId, failure);
            throw;
        }

        runs.Run(_ => ExecuteAsync(runId));
    }

    public async Task ExecuteAsync(string runId)
    {
        ProbeJob? job = null;
        ProbeRunRecord? record = null;
        var succeeded = false;
        try
        {
            job = _jobs.Get(runId);
            record = _runStore.Get(runId);
            if (record is null)
            {
                return;
            }

            _runStore.Update(ProbeRunPersistence.MarkRunning(record));
            // Re-reads the stored record so later updates build on what MarkRunning persisted, and
            // falls back to the in-memory copy if the read returns null.
            record = _runStore.Get(runId) ?? record;
            job?.EmitText("running", record.ModelKey);

            var progress = job is null ? null : new DelegateProgress<ProbeStepEvent>(job.Emit);
            ScreenRunOutcome outcome;
            try
            {
                // Only a cancellation seen while the stopping token is set counts as a shutdown
                // cancel; any other cancellation is recorded as an ordinary failure.
                outcome = await _execution.ExecuteAsync(record, progress, runs.Stopping);
                _runStore.Update(ScreenRunPersistence.ApplyOutcome(record, outcome));
            }
            catch (OperationCanceledException failure) when (runs.Stopping.IsCancellationRequested)
            {
                ProbeRunRunner.RecordShutdownCancel(_runStore, record, failure, job);
                return;
            }
            catch (Exception failure)
            {
                ProbeRunRunner.RecordFailure(_runStore, record, failure, job);
                return;
            }

            // Set only after the outcome is persisted, so RecordUnexpected can tell whether a
            // later error hit an already-stored result.
            succeeded = true;
            var coded = ProbeStepNotes.ScreenVerdict(outcome);
            if (coded is not null)
            {
                job?.Emit(ProbeStepEvent.Coded("verdict", coded));
            }
            else
            {
                job?.EmitText("verdict", outcome.SetupBlock ?? outcome.Verdict);
            }

            job?.Complete();
        }
        catch (Exception failure)
        {
            ProbeRunRunner.RecordUnexpected(_runStore, runId, record, succeeded, failure, job);
        }
        finally
        {
            // Runs on every exit, including the early return when no record is stored.
            _gpuLock.Release();
        }
    }
}
