using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using PriroTec.AgentCli;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Persistence;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Messages;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.Builds;

public sealed partial class BuildService : IShutdownDrain
{
    /// <summary>
    /// Folds a turn's read stamps into its own build, and only while that record is still <c>Done</c>.
    /// See <c>BuildReadStamp</c> for what a stamp means. Failures are logged, never propagated:
    /// stamping exists to measure owner waits, not to fail a gate that has already returned.
    /// </summary>
    /// <remarks>
    /// A stamp the store refuses is kept in <c>unwrittenReads</c> with a note of why; a later stamp
    /// for the same build and turn that the store accepts clears it again.
    /// </remarks>
    public void StampReads(BuildJobRecord job, IReadOnlyList<BuildReadStamp> stamps, string via)
    {
        if (job.Status != BuildJobStatus.Done || stamps.Count == 0) return;
        var now = DateTimeOffset.UtcNow;
        foreach (var stamp in stamps)
        {
            if (string.IsNullOrWhiteSpace(stamp.DispatchId)) continue;
            var key = (job.Id, stamp.DispatchId);
            try
            {
                store.StampRead(job.Id, stamp.DispatchId, now, via, stamp.Absence);
                unwrittenReads.TryRemove(key, out _);
            }
            catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
            {
                unwrittenReads[key] = ConductorMessages.Text("build.note.read.stamp.unwritten",
                    ("via", via), ("at", now.ToString("o")), ("error", ex.Message));
                log.LogWarning(ex, "Build isi {JobId} icin tur {DispatchId} okuma damgasi yazilamadi.", job.Id, stamp.DispatchId);
            }
        }
    }

    /// <summary>
    /// Notes, per turn, that its reads at this finished build could not be measured, with the given reason.
    /// Only <c>Done</c> builds are noted. Clean builds never call this.
    /// </summary>
    public void MarkReadsUnmeasured(BuildJobRecord job, IEnumerable<string> dispatchIds, string reason)
    {
        if (job.Status != BuildJobStatus.Done) return;
        foreach (var dispatchId in dispatchIds.Where(static d => !string.IsNullOrWhiteSpace(d)).Distinct(StringComparer.Ordinal))
            unwrittenReads[(job.Id, dispatchId)] = reason;
    }

    /// <summary>
    /// One turn's read at one build: the committed stamp, if any, together with the note of a read
    /// the store could not receive.
    /// </summary>
    public BuildReadLookup FindRead(string jobId, string dispatchId)
    {
        var stamp = store.FindRead(jobId, dispatchId);
        var unwritten = unwrittenReads.GetValueOrDefault((jobId, dispatchId));
        return new(stamp, unwritten);
    }

    /// <summary>
    /// The build ledger for a dispatch round straight from the store, each row stamped with its
    /// position. Unwritten final records are flushed first.
    /// </summary>
    public IReadOnlyList<BuildJobRecord> FindByDispatch(string dispatchId)
    {
        FlushUnwrittenFinals();
        return store.FindByDispatch(dispatchId).Select(WithPosition).ToList();
    }

    private static TestCounts RecordStep(Measurement m, BuildStepSpec spec, string resultsDir, BuildGateRun run, long elapsed)
    {
        var report = spec.Reporter switch
        {
            "trx" => TrxReport.Read(resultsDir, m.Job.TreePath),
            "vitest-json" => VitestJsonReport.Read(Path.Combine(resultsDir, VitestReportFile), m.Job.TreePath),
            _ => TestReport.None
        };
        var counts = report.Counts;
        // Only dotnet build and test steps write a file log; an EF verdict's lines are the verdict itself.
        var log = CarriesFileLog(spec.Kind) ? MsBuildFileLog.ReadDirectory(resultsDir, m.Job.TreePath) : null;
        var result = new BuildStepResult(DispatchBuildGate.StepName(spec), run, elapsed,
            spec.Reporter, counts, Diagnostics: log, FailedTests: report.Failures,
            Timings: report.Timings, SkippedTests: report.Skipped);
        var parts = result.ReporterNoteParts();
        m.Steps.Add(result with { Note = result.ReporterNote(), NoteParts = parts.Count == 0 ? null : parts });
        return counts;
    }

    private static string StepCount(IReadOnlyList<BuildStepResult> steps)
    {
        var dependencies = steps.Count(s => s.Name.StartsWith(DependencyStepPrefix, StringComparison.Ordinal));
        return dependencies == 0
            ? ConductorMessages.Text("build.note.step.count", ("count", steps.Count))
            : ConductorMessages.Text("build.note.step.count#dependencies", ("count", steps.Count),
                ("plan", steps.Count - dependencies), ("dependencies", dependencies));
    }

    private (string File, IReadOnlyList<string> Arguments, string WorkingDirectory) Command(
        BuildStepSpec spec, string treePath, string resultsDir, string? wslDotnet = null)
    {
        BuildStepHost host = spec.Host;
        return host == BuildStepHost.Wsl
            ? (WslLauncher, WslBridge.BashLc(BuildWslHost.TestScript(spec, treePath, resultsDir, wslDotnet ?? throw new InvalidOperationException(
                "WSL kolu on yoklamasiz kosamaz.")), null), treePath)
            : WindowsCommand(spec, treePath, resultsDir);
    }

    private string WslLauncher => options.Value.Runner.Command;

    private (string File, IReadOnlyList<string> Arguments, string WorkingDirectory) WindowsCommand(
        BuildStepSpec spec, string treePath, string resultsDir)
    {
        return spec.Kind switch
        {
            // The appended file logger keeps the build's detail in the results directory.
            BuildStepKind.DotnetBuild =>
                ("dotnet", ["build", spec.Path, "-c", "Release", .. MsBuildFileLog.Arguments(resultsDir)], treePath),
            // Results land in the conductor-owned directory: nothing a gate run creates may enter the
            // measured tree, where it would dirty the very candidate it is measuring.
            BuildStepKind.DotnetTest => ("dotnet",
                [
                    "test", spec.Path, "-c", "Release",
                    "--logger", "trx", "--results-directory", resultsDir, .. MsBuildFileLog.Arguments(resultsDir)
                ], treePath),
            // EF exits 1 for "pending model changes" — the caller tells that apart from a failure.
            BuildStepKind.EfPendingModelChanges =>
                ("dotnet", ["ef", "migrations", "has-pending-model-changes", "--project", spec.Path, "--configuration", "Release"], treePath),
            // The runner executes the unmodified package script; the reporter and its destination
            // file are appended after the script's own `--`, both inside the conductor-owned
            // results directory.
            _ => (trees.NpmCommand,
                spec.Reporter == "vitest-json"
                    ? ["run", spec.Script, "--", "--reporter=" + Path.Combine(resultsDir, "conductor-vitest-reporter.mjs"),
                        "--outputFile=" + Path.Combine(resultsDir, VitestReportFile)]
                    : ["run", spec.Script],
                // installs and test runs share the project directory deliberately: vitest resolves config, env files, globalSetup, and project fixtures
                // from the project directory.
                Path.Combine(treePath, spec.Path)),
        };
    }

    private void BeginStep(Measurement m, string name)
    {
        m.Progress.Add(new BuildStepProgress(name, DateTimeOffset.UtcNow));
        WriteProgress(m.Job with { Progress = [.. m.Progress] }, "adim baslangici (" + name + ")");
    }

    private void EndStep(Measurement m, int? exitCode)
    {
        var index = m.Progress.Count - 1;
        m.Progress[index] = m.Progress[index] with
        { FinishedAt = DateTimeOffset.UtcNow, ExitCode = exitCode };
        WriteProgress(m.Job with { Progress = [.. m.Progress] }, "adim bitisi (" + m.Progress[index].Name + ")");
    }

    private static bool CarriesFileLog(BuildStepKind kind) => kind is BuildStepKind.DotnetBuild or BuildStepKind.DotnetTest;

    private async Task<BuildJobRecord?> PrepareStepAsync(Measurement m, BuildStepSpec spec,
        StepLoop loop, CancellationToken ct)
    {
        // Tools are restored once, right before the first EF step.
        if (spec.Kind == BuildStepKind.EfPendingModelChanges && !loop.ToolsRestored)
        {
            loop.ToolsRestored = true;
            if (await RestoreToolsAsync(m, ct) is { } refused) return refused;
        }

        // Installs once per node project, right before its first script step — no build without dependencies.
        return spec.Kind == BuildStepKind.NpmScript && loop.Prepared.Add(spec.Path)
            ? await InstallDependenciesAsync(m, spec, ct)
            : null;
    }

    private static BuildJobRecord? InstrumentVerdict(Measurement m, BuildStepSpec spec, BuildGateRun run)
    {
        if (!run.Measured)
            return m.Finish(BuildGateOutcome.Error, BuildMeasurementClass.Instrument,
                ConductorMessages.Text("build.note.step.unrun", ("run", run.Describe())));
        if (run.ExitCode is { } exitCode && spec.InstrumentExitCodes?.Contains(exitCode) == true)
            return m.Finish(BuildGateOutcome.Error, BuildMeasurementClass.Instrument,
                ConductorMessages.Text("build.note.step.instrument.exit",
                    ("label", spec.RunLabel), ("path", spec.Path), ("exit", exitCode), ("run", run.Describe())));
        // An unresolved tool is the instrument's own answer, never a product verdict.
        if (spec.Kind == BuildStepKind.NpmScript && BuildVerdicts.IsToolNotFound(run))
            return m.Finish(BuildGateOutcome.Error, BuildMeasurementClass.Instrument,
                ConductorMessages.Text("build.note.step.tool.missing",
                    ("label", spec.RunLabel), ("path", spec.Path), ("run", run.Describe())));
        // A resource ceiling is the machine's own finding, not a projected red: the run
        // did not get its answer, and the ceiling's name is the remediation's anchor.
        return run.ExhaustedBy is { } exhaustedBy
            ? m.Finish(BuildGateOutcome.Error, BuildMeasurementClass.Condition,
                ConductorMessages.Text("build.note.step.resources.exhausted",
                    ("label", spec.RunLabel), ("path", spec.Path), ("signature", exhaustedBy), ("run", run.Describe())))
            : null;
    }

    private static BuildJobRecord? AccumulateCounts(Measurement m, BuildStepSpec spec,
        BuildGateRun run, TestCounts? counts, StepLoop loop)
    {
        if (spec.Reporter == null) return null;
        if (counts == null) // a reporter that produced nothing is an instrument fault, never green
            return m.Finish(BuildGateOutcome.Error, BuildMeasurementClass.Instrument,
                ConductorMessages.Text("build.note.step.reporter.silent", ("reporter", spec.Reporter), ("label", spec.RunLabel), ("path", spec.Path), ("run", run.Describe())));
        loop.ReporterRan = true;
        loop.Totals = loop.Totals == null ? counts : loop.Totals.Add(counts);
        // Only a complete aggregate becomes the build's count.
        if (!m.CountsIncomplete) m.Tests = loop.Totals;
        return null;
    }

    private static BuildJobRecord? AfterStep(Measurement m, BuildStepSpec spec, BuildGateRun run, TestCounts? counts)
    {
        // An EF step that failed without the pending-changes answer gave no verdict: an instrument fault.
        if (spec.Kind == BuildStepKind.EfPendingModelChanges && !run.Green && !BuildVerdicts.IsPendingModelChanges(run))
            return m.Finish(BuildGateOutcome.Error, BuildMeasurementClass.Instrument,
                ConductorMessages.Text("build.note.step.ef.no.verdict",
                    ("label", spec.RunLabel), ("path", spec.Path), ("run", run.Describe())));
        if (m.OldCode != null) return null; // the old tree owns the verdict from here
        // A probe build collects its failing steps and goes on; the verdict comes at the end of the plan.
        if (m.Job.Kind == BuildMeasurementKind.Probe && counts?.Failed > 0)
        {
            m.ProbeRed.Add(spec.RunLabel + " " + spec.Path);  // earlier reds survive later greens
            return null;
        }
        if (run.ExitCode != 0 || counts?.Failed > 0)
            return m.Finish(BuildGateOutcome.Red, BuildMeasurementClass.Subject,
                WithNotRun(m, ConductorMessages.Text("build.note.step.red",
                    ("label", spec.RunLabel), ("path", spec.Path), ("run", run.Describe()))));
        return null;
    }

    private static BuildJobRecord PlanVerdict(Measurement m, bool reporterRan)
    {
        if (m.OldCode != null) return OldCodeVerdict(m);
        // A probe red outranks the instrument verdict below: a step that ran
        // and went red for its own code is a subject finding, not an
        // instrument fault.
        if (m.ProbeRed.Count > 0)
            return m.Finish(BuildGateOutcome.Red, BuildMeasurementClass.Subject,
                WithNotRun(m, ConductorMessages.Text("build.note.probe.red",
                    ("count", m.ProbeRed.Count), ("steps", string.Join("; ", m.ProbeRed)))));
        // Steps that never ran leave the plan unmeasured.
        if (m.NotRun.Count > 0)
            return m.Finish(BuildGateOutcome.Error, BuildMeasurementClass.Instrument, NotRunNote(m));
        // Green is never a free verdict: without at least one reporter step
        // there are no counts, and "compiled, 0 failed" cannot be told apart
        // from compiled, no tests ran — the note says which one this is.
        var steps = StepCount(m.Steps);
        return m.Finish(BuildGateOutcome.Passed, null, reporterRan
            ? ConductorMessages.Text("build.note.passed", ("steps", steps))
            : ConductorMessages.Text("build.note.passed#no.reporter", ("steps", steps)));
    }

    /// <summary>
    /// Probes the Linux-branch runtime path at most once per build, memoised on the measurement.
    /// </summary>
    private async Task<(string? Dotnet, string? Reason)> ProbeWslAsync(Measurement m, CancellationToken ct)
    {
        if (m.WslProbe != null) return m.WslProbe.Value;
        // The probe waits its turn on the WSL host like any Linux-branch step.
        await HoldWslAsync(m, ct);
        BeginStep(m, WslProbeStep);
        var started = DateTimeOffset.UtcNow;
        var run = await gate.RunStepAsync(WslProbeStep, WslLauncher, WslBridge.BashLc(BuildWslHost.ProbeScript(m.Job.TreePath)), m.Job.TreePath, m.Commit, ct);
        EndStep(m, run.ExitCode);
        m.Steps.Add(new BuildStepResult(WslProbeStep, run, (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds, null, null));
        var dotnet = BuildWslHost.DotnetFrom(run);
        var reason = dotnet != null ? null
            : run.ExitCode == 5 ? WslTreeUnresolved(run)
            : run.ExitCode is { } code && WslProbeOwnExits.Contains(code) ? WslNoDotnet(run) : WslUnreachable(run);
        m.WslProbe = (dotnet, reason);
        return (dotnet, reason);
    }

    private static string WslUnreachable(BuildGateRun run)
    {
        var (exit, output) = BuildWslHost.Reason(run);
        return ConductorMessages.Text("build.note.wsl.unreachable", ("exit", exit), ("output", output));
    }
}
