/*
 * Runs the measurement part of BuildService. MeasureAsync walks a resolved plan one step at a
 * time, stops as soon as a helper returns a finished record, and otherwise ends with a plan
 * verdict. Old-code measurements run only reporter steps and are judged per test in
 * OldCodeVerdict. The probe entry points validate the patch, rewrite the request as a Verify-tree
 * probe, and funnel into StartProbeAsync, which starts the job under shareGate. WithRepeat
 * compares a finished measured job with an earlier job of the same identity key.
 */
using System.Text;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Messages;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.Builds;

public sealed partial class BuildService : IShutdownDrain
{
    /// <summary>
    /// Returns done unchanged when it has no identity, is not measured, the store lookup fails in
    /// an expected way, or no prior job exists.
    /// </summary>
    private BuildJobRecord WithRepeat(BuildJobRecord done)
    {
        if (done.Identity is not { } identity || !done.Measured)
        {
            return done;
        }
        BuildJobRecord? prior;
        try
        {
            // Excludes the job itself and takes the first match in the order FindByMeasurement
            // returns.
            prior = store.FindByMeasurement(identity.Key)
                .FirstOrDefault(j => j.Id != done.Id && j.Measured && j.Identity?.Key == identity.Key);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            // An expected store failure skips the comparison instead of failing the finished job.
            return done;
        }
        if (prior is null)
        {
            return done;
        }
        var cmp = BuildVerdicts.CompareRepeat(prior, done);
        // The divergence note, naming the prior job id, is appended only when the comparison
        // diverged.
        return done with
        {
            Repeat = cmp,
            Note = cmp.Diverged
                ? done.Note + " " + ConductorMessages.Text(
                    "build.note.repeat.diverged", ("prior", prior.Id))
                : done.Note,
        };
    }

    /// <summary>
    /// Every helper returns either a finished record, which ends the measurement, or null to
    /// continue. The tree reset and the plan resolution can each end the measurement before any
    /// step runs.
    /// </summary>
    private async Task<BuildJobRecord> MeasureAsync(Measurement m, CancellationToken ct)
    {
        m.Platform = CurrentPlatform;
        if (await ResetTreeAsync(m, ct).ConfigureAwait(false) is { } reset)
        {
            return reset;
        }
        var (plan, unplanned) = await ResolveMeasuredPlanAsync(m, ct).ConfigureAwait(false);
        if (plan is null)
        {
            return unplanned!;
        }
        // Accumulates across all steps. Its ReporterRan flag feeds the final PlanVerdict.
        var loop = new StepLoop();
        // Counts retries of the current step only, e.g. step 2 retried twice runs as phases "2",
        // "2-1" and "2-2".
        var attempt = 0;
        var attemptStep = -1;
        // Manual loop: a step's retry mechanically rewinds the index.
        for (var i = 0; i < plan.Steps.Count; i++)
        {
            var spec = plan.Steps[i];
            // A changed index means a new step, so the attempt count resets. The same index after
            // a rewind keeps its count.
            if (attemptStep != i)
            {
                attemptStep = i;
                attempt = 0;
            }
            if (await PrepareStepAsync(m, spec, loop, ct).ConfigureAwait(false) is { } step)
            {
                return step;
            }
            var (unreachable, wslDotnet) = await WslStepHostAsync(m, spec, ct).ConfigureAwait(false);
            if (unreachable)
            {
                // An unreachable WSL host moves on to the next step without running this one.
                continue;
            }
            var (run, counts) = await RunPlanStepAsync(m, spec, i, wslDotnet, ct, attempt)
                .ConfigureAwait(false);
            if (await WslStepLostAsync(m, spec, run, ct).ConfigureAwait(false))
            {
                // A lost WSL step also moves on to the next step.
                continue;
            }
            if (InstrumentVerdict(m, spec, run) is { } stepped)
            {
                return stepped;
            }
            // An old-code gate with a reporter must read ITS report; a
            // dead, missing, or unattributable read is never "the host
            // answered" — a failing command with nothing attributable
            // can only be the compiling step rejecting the target code.
            if (m.OldCode != null && spec.Reporter != null && counts == null
                && run.ExitCode != 0
                && await OldCodeUncompiledAsync(m, spec, attempt, ct).ConfigureAwait(false)
                    is { } uncompiled)
            {
                // A finished record ends the measurement. When retry is set, i-- cancels the loop
                // increment, so the same step runs again with the next attempt number. Otherwise
                // the loop moves on.
                var (retry, finished) = uncompiled;
                if (finished != null)
                {
                    return finished;
                }
                if (retry)
                {
                    attempt++;
                    i--;
                }
                continue;
            }
            if (AccumulateCounts(m, spec, run, counts, loop) is { } counted)
            {
                return counted;
            }
            if (AfterStep(m, spec, run, counts) is { } ended)
            {
                return ended;
            }
        }
        // Reached only when no step ended the measurement early.
        return PlanVerdict(m, loop.ReporterRan);
    }

    /// <summary>
    /// Read from options on each access.
    /// </summary>
    private int SizeThreshold => options.Value.BuildService.FileLineThreshold;

    /// <summary>
    /// Falls back to Unmeasured in this order: no changes (range null), no subjectItems source,
    /// failed item read, failed label read. Each uses its own reason or a default message, and the
    /// range is carried once changes are known.
    /// </summary>
    private async Task<BuildSubjectItemReport> MeasureSubjectItemsAsync(
        BuildRequest request, BuildChanges? changes,
        string? changesFailure, CancellationToken ct)
    {
        if (changes is null)
        {
            return BuildSubjectItemReport.Unmeasured(
                changesFailure ?? ConductorMessages.Text("build.note.changes.unknown#bare"), range: null);
        }
        if (subjectItems is null)
        {
            return BuildSubjectItemReport.Unmeasured(
                ConductorMessages.Text("build.subject.not.wired"), changes.Range);
        }
        var (items, itemsFailure) = await subjectItems.ReadItemsAsync(ct).ConfigureAwait(false);
        if (items is null)
        {
            return BuildSubjectItemReport.Unmeasured(
                itemsFailure ?? ConductorMessages.Text("build.report.no.reason"),
                changes.Range);
        }
        var (labels, labelsFailure) = await subjectItems.ReadPhaseLabelsAsync(request, ct)
            .ConfigureAwait(false);
        if (labels is null)
        {
            return BuildSubjectItemReport.Unmeasured(
                labelsFailure ?? ConductorMessages.Text("build.report.no.reason"),
                changes.Range);
        }
        return BuildSubjectItemReport.Measure(changes, items, labels);
    }

    private async Task<BuildSequenceReport> MeasureSequencesAsync(
        BuildJobRecord job,
        BuildChanges? changes, string? changesFailure, CancellationToken ct)
    {
        if (changes is null)
        {
            return BuildSequenceReport.Unmeasured(
                changesFailure ?? ConductorMessages.Text("build.note.changes.unknown#bare"), range: null);
        }
        var owner = new BuildChangeOwner(
            job.Request.TaskRef, job.Request.TaskNumber, job.Request.PhaseNumber);
        // Only missing changes cause an early return. Otherwise the gate reads the report for the
        // job's task and phase owner.
        return await gate.ReadSequenceReportAsync(
            job.TreePath, changes, job.Request.ChangeBase, owner, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a step's process, times it, and appends its accounting record.
    /// </summary>
    private async Task<(BuildGateRun Run, TestCounts? Counts)> RunPlanStepAsync(
        Measurement m, BuildStepSpec spec, int index, string wslDotnet,
        CancellationToken ct, int attempt = 0)
    {
        var job = m.Job;
        // Example: index 3 gives "3" on attempt 0 and "3-2" on attempt 2. Each attempt gets its
        // own results folder, so a retry never reads the report of an earlier attempt.
        var phase = index.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + (attempt == 0 ? "" : "-" + attempt.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var resultsDir = Path.Combine(resultsRoot, job.Id, phase);
        Directory.CreateDirectory(resultsDir);
        if (spec.Reporter == "vitest-json")
        {
            VitestReporterModule.WriteTo(resultsDir);
        }
        var (file, args, workingDirectory) =
            Command(spec, job.TreePath, resultsDir, wslDotnet);
        BeginStep(m, DispatchBuildGate.StepName(spec));
        var started = DateTimeOffset.UtcNow;
        var run = await gate.RunStepAsync(
            spec.RunLabel, file, args, workingDirectory, m.Commit, ct).ConfigureAwait(false);
        // Wall-clock milliseconds around RunStepAsync only.
        var elapsed = (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds;
        EndStep(m, run.ExitCode);
        var counts = RecordStep(m, spec, resultsDir, run, elapsed);
        if (m.OldCode != null && spec.Reporter != null)
        {
            // Reads the results folder that RecordStep just used.
            ReadOldCodeOutcomes(m, spec, resultsDir);
        }
        return (run, counts);
    }

    /// <summary>
    /// An old-code measurement runs only the steps that read a test reporter.
    /// </summary>
    private static BuildPlan ForKind(BuildPlan plan, BuildMeasurementKind kind)
        => kind != BuildMeasurementKind.OldCode
            ? plan
            : plan with
            {
                Steps = [.. plan.Steps.Where(s => s.Reporter != null)],
            };

    private static void ReadOldCodeOutcomes(
        Measurement m, BuildStepSpec spec, string resultsDir)
    {
        // An unknown reporter gives null, so nothing is read.
        var outcomes = spec.Reporter switch
        {
            "trx" => BuildTestOutcomes.ReadTrx(resultsDir),
            "vitest-json" => BuildTestOutcomes.ReadVitest(
                Path.Combine(resultsDir, VitestReportFile)),
            _ => null,
        };
        if (outcomes != null)
        {
            m.OldCode!.Read(outcomes);
        }
    }

    private static BuildJobRecord OldCodeVerdict(Measurement m)
    {
        // The reason applied to unresolved tests: an empty plan, then steps that did not run (e.g.
        // "a; b"), otherwise tests missing from the report.
        m.OldCodeUnresolved = m.Plan is { Count: 0 }
            ? ConductorMessages.Text("build.oldcode.unmeasured#no.test.step")
            : m.NotRun.Count > 0
                ? ConductorMessages.Text("build.oldcode.unmeasured#not.run",
                    ("steps", string.Join("; ", m.NotRun)))
                : ConductorMessages.Text("build.oldcode.unmeasured#not.in.report");
        var report = m.OldCode!.Report(m.OldCodeUnresolved);
        var summary = report.Describe();
        // Any Red test gives StepFailed/Subject, even if other tests are unmeasured. Otherwise any
        // unmeasured test gives HostLost/Instrument. Otherwise the result is Passed.
        return report.Count(BuildOldCodeOutcome.Red) > 0
            ? m.Finish(
                BuildGateOutcome.StepFailed,
                BuildMeasurementClass.Subject,
                ConductorMessages.Text("build.note.oldcode.red", ("summary", summary)))
            : report.Count(BuildOldCodeOutcome.Unmeasured) > 0
                ? // An unmeasured unit is an incomplete measurement, not
                  // a code verdict: it must neither gate the commit
                  // (steps-failed) nor claim success (passed).
                  m.Finish(
                    BuildGateOutcome.HostLost,
                    BuildMeasurementClass.Instrument,
                    ConductorMessages.Text("build.note.oldcode.unmeasured", ("summary", summary)))
            : m.Finish(BuildGateOutcome.Passed, null, ConductorMessages.Text("build.note.oldcode.no.red", ("summary", summary)));
    }

    /// <summary>
    /// Only Verify trees are accepted. The patch is validated before the identity is resolved.
    /// </summary>
    public async Task<BuildJobRecord> StartProbeAsync(
        BuildRequest request, CancellationToken cancellationToken = default)
    {
        Validate(request);
        if (request.TreeKind != BuildTreeKind.Verify)
        {
            throw TreeKindInvalid(
                ConductorMessages.Text("build.tree.kind.invalid#probe"));
        }
        request = WithProbe(request);
        var (identity, identityFailure) =
            await ResolveIdentityAsync(request, cancellationToken)
                .ConfigureAwait(false);
        // The identity is awaited before the lock is taken, since a lock cannot span an await.
        lock (shareGate)
        {
            return StartCore(request, identity, identityFailure);
        }
    }

    /// <summary>
    /// Measures an unlanded phase commit: the lane tree's HEAD and pending
    /// patch are read, and the work is gated as a probe. An unavailable
    /// patch refuses the request.
    /// </summary>
    public async Task<BuildJobRecord> RequestProbeFromLaneAsync(
        BuildRequest lane, CancellationToken cancellationToken = default)
    {
        Validate(lane);
        if (lane.TreeKind != BuildTreeKind.Lane)
        {
            throw TreeKindInvalid(ConductorMessages.Text("build.tree.kind.invalid#lane"));
        }
        var path = Path.GetFullPath(lane.LaneTreePath!);
        var (head, patch, laneFailure) =
            await trees.ReadLaneProbeAsync(path, cancellationToken).ConfigureAwait(false);
        // The lane failure is rejected with its own code and text.
        if (laneFailure is not null)
        {
            throw ConductorException.Rejected(laneFailure.Code, laneFailure.Text);
        }
        // When the lane gives no change base, the repository HEAD is used.
        var baseRef = lane.ChangeBase ?? await gate.ReadHeadAsync(lane.RepoPath!, cancellationToken);
        // Turns the lane request into a Verify probe at the lane HEAD with the pending patch and
        // no source job.
        var request = lane with
        {
            TreeKind = BuildTreeKind.Verify,
            Commit = head,
            ChangeBase = baseRef,
            Kind = BuildMeasurementKind.Probe,
            Probe = BuildProbe.Of(patch, null),
        };
        return await StartProbeAsync(request, cancellationToken);
    }

    /// <summary>
    /// Rehydrates an old probe request and runs it again as a distinct
    /// completed record. The replacement keeps the old request's repository,
    /// tooling, commit, diff and candidate-patch identity.
    /// </summary>
    public async Task<BuildJobRecord> RerunProbeAsync(
        string sourceJobId, BuildRequest requester,
        CancellationToken cancellationToken = default)
    {
        // A null or blank id is rejected as build.job.required.
        var source = (sourceJobId ?? string.Empty).Trim();
        if (source.Length == 0)
        {
            throw ConductorException.Rejected(
                "build.job.required",
                ConductorMessages.Text("build.probe.source.required"));
        }
        var previous = Get(source);
        // A job from another project is reported as not found, the same as a missing job.
        if (previous is null || !string.Equals(
            previous.Request.Project, requester.Project, StringComparison.OrdinalIgnoreCase))
        {
            throw NotFound(source);
        }
        if (previous.Kind != BuildMeasurementKind.Probe
            || previous.Request.Probe is null)
        {
            throw ConductorException.Rejected(
                "build.probe.source.invalid",
                ConductorMessages.Text("build.probe.source.invalid",
                    ("id", source), ("kind", SqliteBuildJobStore.Wire(previous.Kind))));
        }
        // Repository, tooling and diff come from the old request. Task, phase, lane, dispatch and
        // origin come from the requester, and the new probe points back to the old job.
        var request = previous.Request with
        {
            TreeKind = BuildTreeKind.Verify,
            // The completed source carries its resolved immutable tree.  Use
            // that exact Git commit for the rerun — no mutable rerun ref.
            Commit = previous.Commit ?? previous.Request.Commit,
            TaskNumber = requester.TaskNumber,
            PhaseNumber = requester.PhaseNumber,
            TaskRef = requester.TaskRef,
            LaneTreePath = requester.LaneTreePath,
            DispatchId = requester.DispatchId,
            DispatchAbsence = requester.DispatchAbsence,
            DispatchAbsenceCode = requester.DispatchAbsenceCode,
            DispatchAbsenceParams = requester.DispatchAbsenceParams,
            Origin = requester.Origin,
            Rerun = false,
            Probe = BuildProbe.Of(previous.Request.Probe.Patch, previous.Id),
        };
        // Goes through StartProbeAsync, so the stored patch is validated again.
        return await StartProbeAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private static BuildRequest WithProbe(BuildRequest request)
    {
        // The limit is counted in UTF-8 bytes, so 600,000 two-byte characters (1.2 MB) are
        // rejected.
        const int maxBytes = 1024 * 1024;
        var patch = request.Probe?.Patch;
        if (string.IsNullOrWhiteSpace(patch))
        {
            throw ConductorException.Rejected(
                "build.probe.empty",
                ConductorMessages.Text("build.probe.required"));
        }
        var bytes = Encoding.UTF8.GetByteCount(patch);
        if (bytes > maxBytes)
        {
            throw ConductorException.Rejected(
                "build.probe.too.large",
                ConductorMessages.Text("build.probe.too.large",
                    ("bytes", bytes), ("max", maxBytes)));
        }
        // Kind is forced to Probe whatever the request said, and the caller's SourceJobId is kept.
        return request with
        {
            Kind = BuildMeasurementKind.Probe,
            Probe = BuildProbe.Of(patch, request.Probe!.SourceJobId),
        };
    }

    /// <summary>
    /// The variant a request's own producer declares under its identity
    /// method — probe, or old-code. Anything else has none.
    /// </summary>
    private static string? IdentityVariant(BuildRequest request)
        => request.Kind switch
        {
            BuildMeasurementKind.Probe => request.Probe?.Variant,
            BuildMeasurementKind.OldCode => request.OldCode?.Variant,
            _ => null,
        };

    /// <summary>
    /// Rejects a measurement kind that is not valid here.
    /// </summary>
    internal static ConductorException KindInvalid(BuildMeasurementKind kind)
        => ConductorException.Rejected(
            "build.kind.invalid",
            ConductorMessages.Text("build.kind.invalid", ("kind", SqliteBuildJobStore.Wire(kind))));
}
