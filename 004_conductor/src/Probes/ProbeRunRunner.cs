using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration;
using Microsoft.Extensions.Hosting;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Runs probe-axis orchestration jobs (classic measurements, scores, and
/// scenario cases) (conductor.md §22.5, §23), via the drain seam's
/// serialized background-run discipline (A3, §8). Implements
/// <see cref="IShutdownDrain"/>.
/// </summary>
public sealed class ProbeRunRunner : IShutdownDrain
{
    private readonly IProbeRunStore runStore;
    private readonly IProbeRegisterStore registerStore;
    private readonly IProbeRunStepStore stepStore;
    private readonly IProbeExecutionService execution;
    private readonly ProbeJobRegistry jobs;
    private readonly GpuResourceLock gpuLock;

    /// <summary>Active background probe runs — serialized, drain-settlable (A3, §8).</summary>
    private readonly BackgroundRuns runs;

    private const string RunTimeSource = "orchestrator";

    /// <summary>Creates a runner.</summary>
    /// <param name="runStore">The run-record store.</param>
    /// <param name="registerStore">The register store each axis pass is imported into (§22.6).</param>
    /// <param name="stepStore">
    /// The per-item step store: each axis's step rows are upserted into it at completion (§23).
    /// </param>
    /// <param name="execution">The probe-axis execution seam (§22.5).</param>
    /// <param name="jobs">The in-process job buffer.</param>
    /// <param name="gpuLock">The single machine-wide GPU resource lock (§8).</param>
    /// <param name="lifetime">The host lifetime whose <c>ApplicationStopping</c> cancels running probes.</param>
    public ProbeRunRunner(IProbeRunStore runStore, IProbeRegisterStore registerStore,
        IProbeRunStepStore stepStore, IProbeExecutionService execution, ProbeJobRegistry jobs,
        GpuResourceLock gpuLock, IHostApplicationLifetime? lifetime = null)
    {
        this.runStore = runStore;
        this.registerStore = registerStore;
        this.stepStore = stepStore;
        this.execution = execution;
        this.jobs = jobs;
        this.gpuLock = gpuLock;
        runs = new BackgroundRuns(lifetime?.ApplicationStopping ?? CancellationToken.None);
    }

    /// <summary>Waits for the active run to settle (A3, §8).</summary>
    /// <param name="cancellationToken">Cancels the wait; its cancellation just cuts the wait.</param>
    public Task DrainAsync(CancellationToken cancellationToken) => runs.DrainAsync(cancellationToken);

    /// <summary>
    /// Imports a finished axis pass into the register (§22.6); nothing is imported when the
    /// pass produced no register cells.
    /// </summary>
    /// <param name="modelKey">Which model the run was for.</param>
    /// <param name="runId">The resulting probe run's identifier.</param>
    /// <param name="result">The run's completion payload.</param>
    /// <param name="at">The run's completion time.</param>
    private void WriteRegisterCells(string modelKey, string runId, RunbookOrchestrationResult result, DateTimeOffset at)
    {
        var cells = ProbeRunPersistence.ToRegisterCells(modelKey, runId, result, at).ToList();
        if (cells.Count == 0)
        {
            return;
        }

        new ProbeRegisterBackfillImporter(registerStore).Import(cells, RunTimeSource);
    }

    /// <summary>
    /// Upserts one step record per classic-attempt run-set axis the execution produced a
    /// §23.1 file for — carrying the §23.1 enriched fields (<c>got</c>, <c>reason</c>,
    /// <c>seconds</c>) verbatim — into the step store, keyed by
    /// <paramref name="runId"/> and the run-set label.
    /// </summary>
    /// <param name="runId">This probe run's identifier — the new step keys' run key.</param>
    /// <param name="result">The run's completion payload carrying each axis's bare file path.</param>
    /// <param name="at">The run's completion time.</param>
    /// <param name="warnings">
    /// Receives a <c>probe.run.warning.steps.write.failed</c> coded warning per run-set whose
    /// §23.1 file failed to read or upsert — surfaced on the run's completion, distinct from
    /// the register writes already done by now (§22.5).
    /// </param>
    private void WriteSteps(string runId, RunbookOrchestrationResult result, DateTimeOffset at,
        List<CodedText> warnings)
    {
        foreach (AxisRunResult axis in result.Axes)
        {
            if (string.IsNullOrWhiteSpace(axis.EvidencePath))
            {
                continue;
            }

            try
            {
                IReadOnlyList<ProbeRunStepRecord> steps =
                    ProbeRunStepMapper.FromRunSet(axis.AxisId, axis.EvidencePath, runId, at);
                if (steps.Count > 0)
                {
                    stepStore.Upsert(steps);
                }
            }
            catch (Exception ex)
            {
                warnings.Add(CodedText.Of("probe.run.warning.steps.write.failed",
                    ConductorMessages.Text("probe.run.warning.steps.write.failed",
                        ("axis", axis.AxisId), ("error", ex.Message)),
                    ("axis", axis.AxisId), ("error", ex.Message)));
            }
        }
    }

    /// <summary>Dispatches a probe-axis execution as a background job.</summary>
    /// <param name="runId">The probe-run record already persisted in running state.</param>
    /// <exception cref="InvalidOperationException"><paramref name="runId"/> is already tracked.</exception>
    public void Start(string runId)
    {
        try
        {
            jobs.Create(runId);
        }
        catch (Exception registryFailure)
        {
            ProbeRunPersistence.AbandonUnstarted(runStore, runId, registryFailure);
            throw;
        }

        runs.Run(stopping => ExecuteAsync(runId, stopping));
    }

    /// <summary>
    /// Drives a running probe run to a terminal state and persists it.
    /// </summary>
    public async Task ExecuteAsync(string runId, CancellationToken cancellationToken)
    {
        var job = jobs.Get(runId);
        ProbeRunRecord? run = null;
        var settled = false;
        try
        {
            job?.EmitText("preparing", runId);
            try
            {
                run = runStore.Get(runId);
                if (run is null)
                {
                    job?.Fault(ProbeRunErrorCodes.FromException(ProbeErrors.RunNotFound(runId).ToException()));
                    return;
                }

                runStore.Update(run = ProbeRunPersistence.MarkRunning(run));
                job?.EmitText("probing", run.ModelKey);
                var progress = job is null ? null : new DelegateProgress<ProbeStepEvent>(job.Emit);
                RunbookOrchestrationResult result = await execution.ExecuteAsync(run, progress, cancellationToken);
                DateTimeOffset now = DateTimeOffset.UtcNow;

                ProbeRunRecord completed = ProbeRunPersistence.ApplyOrchestrationResult(run, result);

                try
                {
                    WriteRegisterCells(run.ModelKey, runId, result, now);
                }
                catch (Exception importEx)
                {
                    completed = ProbeRunPersistence.WithRegisterImportFailure(completed, importEx);
                }

                List<CodedText> stepWarnings = [];
                WriteSteps(runId, result, now, stepWarnings);

                runStore.Update(completed);
                RecordPostCompletionWarnings(completed, stepWarnings, job);
                job?.EmitText("persisting", runId);
                job?.Complete();
                settled = true;
            }
            finally
            {
                gpuLock.Release();
            }
        }
        catch (OperationCanceledException shutdownCut)
        {
            RecordShutdownCancel(runStore, run, shutdownCut, job);
        }
        catch (Exception ex)
        {
            RecordUnexpected(runStore, runId, run, settled, ex, job);
        }
    }

    /// <summary>
    /// Settles a background failure outside a classified run — never throws while settling (A3, §8).
    /// </summary>
    /// <param name="store">The probe-run store the record is persisted to.</param>
    /// <param name="runId">The run's id, for loading the record when not already captured.</param>
    /// <param name="run">The captured run record, or <c>null</c> when loading it failed.</param>
    /// <param name="settled">Whether the completion step already ran.</param>
    /// <param name="ex">The unexpected exception.</param>
    /// <param name="job">The in-process job buffer, or <c>null</c> when no job was resolved.</param>
    internal static void RecordUnexpected(IProbeRunStore store, string runId, ProbeRunRecord? run,
        bool settled, Exception ex, ProbeJob? job)
    {
        CodedText code = ProbeRunErrorCodes.FromException(ex);
        if (settled)
        {
            job?.Emit("steps", code);
            job?.Complete();
            return;
        }

        if (run is null)
        {
            try
            {
                run = store.Get(runId);
            }
            catch (Exception)
            {
                // The store itself could not be read; there is no record to mark failed.
            }
        }

        if (run is not null)
        {
            RecordFailure(store, run, ex, job);
            return;
        }

        job?.Fault(code);
    }

    /// <summary>
    /// Marks a run failed through <see cref="ProbeRunPersistence.MarkFailed"/> and settles it
    /// as faulted.
    /// </summary>
    /// <param name="run">The run to mark failed.</param>
    /// <param name="ex">The exception that ended it early.</param>
    /// <param name="job">The in-process job record, or <c>null</c> when none was resolved.</param>
    private void RecordFailure(ProbeRunRecord run, Exception ex, ProbeJob? job) =>
        RecordFailure(runStore, run, ex, job);

    /// <summary>
    /// Settles a classified-run failure onto <paramref name="store"/>: the record is
    /// persisted through <see cref="ProbeRunPersistence.MarkFailed"/> — a store write failure
    /// is reported separately and never aborts the rest of the settlement.
    /// </summary>
    /// <param name="store">The probe-run store the record is persisted to.</param>
    /// <param name="run">The run to mark failed.</param>
    /// <param name="ex">The exception that ended it early.</param>
    /// <param name="job">The in-process job buffer, or <c>null</c> when none was resolved.</param>
    internal static void RecordFailure(IProbeRunStore store, ProbeRunRecord run, Exception ex,
        ProbeJob? job)
    {
        CodedText code = ProbeRunErrorCodes.FromException(ex);
        try
        {
            store.Update(ProbeRunPersistence.MarkFailed(run, code));
        }
        catch (Exception storeEx)
        {
            job?.Emit("persist", PersistFailure("probe.run.persist.failed",
                ConductorMessages.Text("probe.run.persist.failed#failed", ("error", storeEx.Message)), storeEx));
        }

        job?.Fault(code);
    }

    /// <summary>
    /// Builds a persist-failure warning carrying the store exception's own
    /// message as its <c>error</c> part (§21.1).
    /// </summary>
    /// <param name="code">The warning's stable code.</param>
    /// <param name="text">A plain-English rendering of the warning.</param>
    /// <param name="storeEx">The exception the run store threw, supplying the
    /// <c>error</c> part's value.</param>
    /// <returns>The built warning.</returns>
    private static CodedText PersistFailure(string code, string text, Exception storeEx) =>
        CodedText.Of(code, text, ("error", storeEx.Message));

    /// <summary>
    /// Settles a stopping host's cancellation of one probe run: the record is persisted
    /// through <see cref="ProbeRunPersistence.MarkShutdownCancelled"/>, then surfaced as a
    /// job fault (§8).
    /// </summary>
    /// <param name="store">The probe-run store the record is persisted to.</param>
    /// <param name="run">The captured run.</param>
    /// <param name="cut">The cancellation that cut the wait (A3, §8).</param>
    /// <param name="job">The in-process job buffer, or <c>null</c> when no job was resolved.</param>
    internal static void RecordShutdownCancel(IProbeRunStore store, ProbeRunRecord? run,
        Exception cut, ProbeJob? job)
    {
        try
        {
            store.Update(ProbeRunPersistence.MarkShutdownCancelled(run));
        }
        catch (Exception storeEx)
        {
            job?.Emit("persist", PersistFailure("probe.run.persist.cancelled",
                ConductorMessages.Text("probe.run.persist.failed#cancelled", ("error", storeEx.Message)), storeEx));
        }

        job?.Fault(CodedText.Of("probe.run.shutdown.cancelled",
            "probe.run.shutdown.cancelled: " + cut.Message));
    }

    /// <summary>
    /// Emits the runbook-level warnings, then appends them to <paramref name="completed"/>
    /// and re-persists it (§22.6).
    /// </summary>
    /// <param name="completed">The completed run the warnings are appended to.</param>
    /// <param name="warnings">Runbook-level warnings.</param>
    /// <param name="job">The job being observed.</param>
    private void RecordPostCompletionWarnings(ProbeRunRecord completed, List<CodedText> warnings,
        ProbeJob? job)
    {
        if (warnings.Count == 0)
        {
            return;
        }

        foreach (CodedText warning in warnings)
        {
            job?.Emit("steps", warning);
        }

        try
        {
            runStore.Update(ProbeRunPersistence.AppendWarnings(completed, warnings));
        }
        catch (Exception persistEx)
        {
            job?.Emit("steps", PersistFailure("probe.run.persist.warnings",
                ConductorMessages.Text("probe.run.persist.failed#warnings", ("error", persistEx.Message)), persistEx));
        }
    }
}

/// <summary>A <see cref="IProgress{T}"/> that forwards each report to a delegate.</summary>
internal sealed class DelegateProgress<T> : IProgress<T>
{
    private readonly Action<T> handler;

    /// <summary>Creates the forwarder.</summary>
    /// <param name="handler">Invoked once per reported value.</param>
    public DelegateProgress(Action<T> handler) => this.handler = handler;

    /// <summary>Forwards the reported value.</summary>
    public void Report(T value) => handler(value);
}
