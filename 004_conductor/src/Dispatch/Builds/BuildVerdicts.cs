using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// Pure verdict logic for compile and build jobs. Kept apart from
/// the orchestration so the classification is testable without a
/// process tree.
///
/// The decision order is the behaviour, not an implementation detail:
/// legs that measured the same build and disagreed are reported as
/// unstable before anything else, because no later verdict can be
/// attributed on top of them.
///
/// The baseline is a leg of its own between the producer and the
/// result: producer + baseline + result.
/// </summary>
public static class BuildVerdicts
{
    /// Output of an EF Core command that found the model changed since
    /// the last migration.
    public const string PendingModelChangesMessage = "Changes have been made to the model since the last migration";

    /// The runtime's terminal words for an exhausted host, matched as a
    /// whole line once trailing whitespace is trimmed.
    const string OutOfMemoryLine = "Out of memory.";

    /// The gate verdict of producer, baseline and result together.
    ///
    /// No result is not the same as no producer or no baseline: a red
    /// producer is reported as such before the result is looked at.
    public static BuildGateEvaluation Classify(BuildAcceptJobs jobs)
    {
        var producer = jobs.Producer;
        var baseline = jobs.Baseline;
        var result = jobs.Result;

        var trace = ConductorMessages.Text(
            "build.verdict.trace",
            ("producer", Leg(producer, jobs.ProducerAbsence)),
            ("baseline", Leg(baseline, jobs.BaselineAbsence)),
            ("result", Leg(result, jobs.ResultAbsence)));

        BuildGateEvaluation Verdict(BuildGateOutcome outcome, BuildGateAttribution? attribution, string note) => new(
            outcome,
            note + " " + trace,
            baseline == null ? null : RunOf(baseline, "taban"),
            result == null ? null : RunOf(result, "sonuc"),
            BaselineJobId: baseline?.Id,
            ResultJobId: result?.Id,
            ProducerJobId: producer?.Id,
            Producer: producer == null ? null : RunOf(producer, "uretici"),
            Attribution: attribution,
            Intervening: jobs.Intervening);

        // Two legs that measured the same identity and still reached
        // different outcomes are unstable; nothing downstream can be
        // attributed on top of them.
        if (Diverged(jobs) is { } divergence)
        {
            return Verdict(BuildGateOutcome.Error, BuildGateAttribution.Unstable, divergence);
        }

        if (producer is { Measured: true, Outcome: BuildGateOutcome.Failed })
        {
            return Verdict(BuildGateOutcome.Failed, BuildGateAttribution.ProducerRed,
                ConductorMessages.Text("build.verdict.producer.red"));
        }

        if (result is { Status: BuildJobStatus.Done, Outcome: BuildGateOutcome.Skipped })
        {
            return Verdict(BuildGateOutcome.Skipped, null,
                ConductorMessages.Text("build.verdict.result.no.plan"));
        }

        if (result is not { Measured: true })
        {
            return Verdict(BuildGateOutcome.Error, BuildGateAttribution.Unmeasured,
                ConductorMessages.Text("build.verdict.result.unmeasured"));
        }

        // The legs ahead of the result that did not measure their build.
        var unmeasured = new[] { ("uretici", producer), ("taban", baseline), }
            .Where(x => x.Item2 is not { Measured: true })
            .Select(x => BuildVerdicts.LegLabel(x.Item1))
            .ToList();

        if (result.Outcome == BuildGateOutcome.Passed)
        {
            // A green result stands. An unmeasured or red baseline does not
            // refuse it, but the note says what the chain was standing on
            // when it passed.
            var same = result.Id == producer?.Id
                ? ConductorMessages.Text("build.verdict.passed#part.same",
                    ("id", result.Id))
                : string.Empty;
            var missing = unmeasured.Count > 0
                ? ConductorMessages.Text("build.verdict.passed#part.unmeasured",
                    ("legs", string.Join(", ", unmeasured)))
                : string.Empty;
            var red = baseline is { Measured: true, Outcome: BuildGateOutcome.Failed }
                ? ConductorMessages.Text("build.verdict.passed#part.baseline.red")
                : string.Empty;
            return Verdict(BuildGateOutcome.Passed, BuildGateAttribution.Passed,
                ConductorMessages.Text("build.verdict.passed",
                    ("same", same),
                    ("red", red),
                    ("missing", missing)));
        }

        // An unmeasured leg is stronger evidence than "the result is red":
        // whatever a failed result still proves only binds when the whole
        // chain ran the build being gated.
        if (producer is null || baseline is null || unmeasured.Count > 0)
        {
            return Verdict(BuildGateOutcome.Unmeasured, BuildGateAttribution.Unmeasured,
                ConductorMessages.Text("build.verdict.unattributable",
                    ("legs", string.Join(", ", unmeasured))));
        }

        if (baseline.Outcome != BuildGateOutcome.Passed)
        {
            return Verdict(BuildGateOutcome.Error, BuildGateAttribution.BaselineRed,
                ConductorMessages.Text("build.verdict.baseline.red"));
        }

        return Verdict(BuildGateOutcome.Error, BuildGateAttribution.Interaction,
            ConductorMessages.Text("build.verdict.interaction", (
                "intervening",
                jobs.Intervening?.Describe() ?? ConductorMessages.Text("build.verdict.interaction#part.intervening.unread"))));
    }

    /// The gate verdict of an accept: producer, baseline and result.
    /// Adds the reporting <see cref="Classify"/> has no business knowing
    /// about — plan drift between baseline and result, and a result whose
    /// test count fell below the baseline's or could not be compared.
    public static BuildGateEvaluation ClassifyAccept(BuildAcceptJobs jobs)
    {
        // The gate reports Pending while any of these is not yet Done, so
        // a caller re-checking is never judging evidence that has not been
        // written.
        if (new[] { jobs.Producer, jobs.Baseline, jobs.Result }
                .Any(j => j is not null && j.Status != BuildJobStatus.Done))
        {
            return new BuildGateEvaluation(
                BuildGateOutcome.Pending,
                ConductorMessages.Text("build.verdict.pending",
                    ("producer", State(jobs.Producer, jobs.ProducerAbsence)),
                    ("baseline", State(jobs.Baseline, jobs.BaselineAbsence)),
                    ("result", State(jobs.Result, jobs.ResultAbsence))),
                ResultJobId: jobs.Result?.Id,
                BaselineJobId: jobs.Baseline?.Id,
                ProducerJobId: jobs.Producer?.Id,
                Intervening: jobs.Intervening);
        }

        var verdict = Classify(jobs);
        if (verdict.Outcome == BuildGateOutcome.Skipped)
        {
            return verdict;
        }

        var drift = jobs.Baseline is not null && jobs.Result is not null
                    && PlanKnown(jobs.Baseline) && PlanKnown(jobs.Result)
            ? PlanDrift(jobs.Baseline.Plan, jobs.Result.Plan)
            : null;

        // A count that could not be compared is named after the note
        // rather than left out, so an accept never reads as certified
        // without saying the count was unknown.
        var comparison = CompareTestCounts(jobs.Baseline, jobs.Result);
        var ran = comparison.Note;
        var notCompared = comparison.NotCompared;

        var parts = (drift == null ? string.Empty : drift + " ")
                    + (ran == null ? string.Empty : ran + " ");
        var tail = notCompared == null ? string.Empty : " " + notCompared;
        return parts.Length == 0 && tail.Length == 0
            ? verdict
            : verdict with { Note = parts + verdict.Note + tail };
    }

    /// Compares producer -> result, baseline -> result and
    /// producer -> baseline. Two measured jobs with the same identity and
    /// different outcomes are reported as unstable.
    static string? Diverged(BuildAcceptJobs jobs)
    {
        foreach (var (left, leftStage, right, rightStage) in new[]
                 {
                     (jobs.Producer, "uretici", jobs.Result, "sonuc"),
                     (jobs.Baseline, "taban", jobs.Result, "sonuc"),
                     (jobs.Producer, "uretici", jobs.Baseline, "taban"),
                 })
        {
            if (left is null || right is null || !left.Measured || !right.Measured ||
                left.Identity is null || right.Identity is null || left.Id == right.Id ||
                left.Identity.Key != right.Identity.Key || left.Outcome == right.Outcome) continue;

            var differences = CompareRepeat(left, right).Differences;
            return ConductorMessages.Text("build.verdict.unstable",
                ("first", LegLabel(leftStage)),
                ("firstId", left.Id),
                ("second", LegLabel(rightStage)),
                ("secondId", right.Id),
                ("identity", left.Identity.Describe()),
                ("differences", string.Join("; ", differences)));
        }

        return null;
    }

    // Maps the stage words uretici, taban and sonuc to their catalogued
    // labels; any other stage is shown as it is.
    static string LegLabel(string stage) => stage switch
    {
        "uretici" => ConductorMessages.Text("build.verdict.leg#part.producer"),
        "taban" => ConductorMessages.Text("build.verdict.leg#part.baseline"),
        "sonuc" => ConductorMessages.Text("build.verdict.leg#part.result"),
        _ => stage,
    };

    // An absent leg names why it is absent. The fallback covers a caller
    // that gave no reason, so the note is complete rather than dangling.
    static string Absent(string? absence) => ConductorMessages.Text(
        "build.verdict.leg.absent", ("reason", absence ?? ConductorMessages.Text("build.verdict.leg.absent#part.no.reason")));

    static string Leg(BuildJobRecord? job, string? absence) =>
        job is null ? Absent(absence) : Describe(job);

    static bool PlanKnown(BuildJobRecord job) => job.Plan is not null || job.Class == BuildMeasurementClass.Unregistered;

    /// Null when both plans are the same step sequence, or when neither
    /// leg registered a plan. Otherwise a note naming both plans, with an
    /// absent one shown as unregistered.
    public static string? PlanDrift(
        IReadOnlyList<string>? baseline,
        IReadOnlyList<string>? result)
    {
        if (baseline is not null && result is not null &&
            baseline.SequenceEqual(result, StringComparer.Ordinal))
        {
            return null;
        }

        // Neither leg registered a plan: both characterised the same
        // thing, the unregistered class that carries its own note.
        if (baseline is null && result is null)
        {
            return null;
        }

        return ConductorMessages.Text(
            "build.verdict.plan.drift",
            ("baseline", DescribePlan(baseline)),
            ("result", DescribePlan(result)));
    }

    /// The failed-test delta between baseline and result.
    ///
    /// Note is set when the result ran fewer tests than the baseline.
    /// NotCompared is set when the comparison could not run at all: a leg
    /// is missing, a plan is unknown, unregistered or differs, or either
    /// leg carries no counts. Both null when the count held.
    public static (string? Note, string? NotCompared) CompareTestCounts(
        BuildJobRecord? baseline,
        BuildJobRecord? result)
    {
        string NotCompared(string reason) => ConductorMessages.Text(
            "build.verdict.tests.not.compared", ("reason", reason));

        if (baseline is null || result is null)
        {
            return (
                null,
                NotCompared(ConductorMessages.Text(
                    "build.verdict.tests.not.compared#part.job.missing",
                    ("leg", LegLabel(baseline is null ? "taban" : "sonuc")))));
        }

        if (!PlanKnown(baseline) || !PlanKnown(result))
        {
            return (
                null,
                NotCompared(ConductorMessages.Text("build.verdict.tests.not.compared#part.plan.unknown")));
        }

        if (baseline.Plan is null || result.Plan is null)
        {
            return (
                null,
                NotCompared(ConductorMessages.Text("build.verdict.tests.not.compared#part.plan.unregistered")));
        }

        if (PlanDrift(baseline.Plan, result.Plan) is not null)
        {
            return (
                null,
                NotCompared(ConductorMessages.Text("build.verdict.tests.not.compared#part.plan.differs")));
        }

        if (baseline.Tests is not { } before || result.Tests is not { } after)
        {
            return (
                null,
                NotCompared(
                    baseline.Tests is null
                        ? ConductorMessages.Text("build.verdict.tests.not.compared#part.baseline.no.counts")
                        : ConductorMessages.Text("build.verdict.tests.not.compared#part.result.no.counts")));
        }

        return after.Total < before.Total
            ? (ConductorMessages.Text("build.verdict.tests.dropped",
                ("before", before.Total),
                ("after", after.Total),
                ("delta", after.Total - before.Total)), null)
            : (null, null);
    }

    static string Describe(BuildJobRecord job)
    {
        string outcome;
        if (job.Status != BuildJobStatus.Done)
        {
            outcome = ConductorMessages.Text(
                "build.verdict.job#part.status", ("status", job.Status));
        }
        else
        {
            var suffix = job.Class is { } measured ? $"/{measured}" : string.Empty;
            outcome = $"{job.Outcome}{suffix}";
        }

        return ConductorMessages.Text(
            "build.verdict.job",
            ("id", job.Id),
            ("outcome", outcome),
            ("commit", job.Commit ?? ConductorMessages.Text("build.verdict.job#part.commit.unread")),
            ("note", job.Note));
    }

    static string State(BuildJobRecord? job, string? absence)
    {
        if (job is null)
        {
            return Absent(absence);
        }

        return job.Status switch
        {
            BuildJobStatus.Done => ConductorMessages.Text(
                "build.verdict.state#done", ("id", job.Id), ("outcome", job.Outcome)),
            BuildJobStatus.Queued => ConductorMessages.Text(
                "build.verdict.state#queued", ("id", job.Id), ("position", job.QueuePosition?.ToString() ?? "?")),
            _ => ConductorMessages.Text("build.verdict.state#running", ("id", job.Id)),
        };
    }

    static BuildGateRun RunOf(BuildJobRecord job, string stage)
    {
        // The stage is restamped rather than read from the recorded step,
        // and the last step's run stands for the leg. A job with no steps
        // says why, in its own note, instead of showing a result that
        // never ran at all.
        if (job.Steps is not { Count: > 0 } steps)
        {
            return new BuildGateRun(stage, ConductorMessages.Text("build.verdict.run.none"), 0,
                job.Note ?? string.Empty, job.Commit);
        }

        var last = steps[^1];
        return last.Run with { Stage = stage, Commit = last.Run.Commit ?? job.Commit };
    }

    /// A measured run that failed with EF Core's pending-model-changes
    /// message in its output.
    public static bool IsPendingModelChanges(BuildGateRun? run) =>
        run is { Measured: true, Green: false } &&
        run.OutputTail.Contains(PendingModelChangesMessage, StringComparison.Ordinal);

    /// Shell exit codes for a command that was never found: cmd.exe's
    /// 9009, POSIX 127.
    public static readonly IReadOnlySet<int> ToolNotFoundExitCodes = new HashSet<int> { 9009, 127 };

    static readonly Regex ToolNotFoundLine = new(
        @"^[ \t]*(?:'[^']+' is not recognized as an internal or external command" +
        @"|(?:/bin/)?(?:ba)?sh: (?:\d+: )?\S+: (?:command )?not found)",
        RegexOptions.CultureInvariant | RegexOptions.Multiline);

    /// Decides it either way: by the exit code a step recorded, or by what
    /// its output says. A step that ran its checks and found a real failure
    /// exits 1, so the two cannot be mistaken for one another — and the
    /// line is matched by shape, not by a path.
    public static bool IsToolNotFound(BuildGateRun? run)
    {
        if (run is not { Measured: true, Green: false })
        {
            return false;
        }

        return run.ExitCode is { } code && ToolNotFoundExitCodes.Contains(code)
               || ToolNotFoundLine.IsMatch(run.OutputTail);
    }

    /// The starts of the lines a host prints when it cannot spare the
    /// memory a step asked for. Fixed phrases on purpose: a path or a
    /// machine-specific detail would match nothing anywhere else.
    static readonly string[] ExhaustionLineStarts =
    {
        "Failed to create RW mapping for RX memory",
        "The paging file is too small",
        "Insufficient system resources exist",
    };

    /// The signature a failure's own output carries, for recording next
    /// to an annotation so the next time looks for the same one.
    /// Exhaustion only. Null when the output names no such cause.
    public static string? ExhaustionSignatureOf(IEnumerable<string> lines) =>
        lines.Select(line => line.TrimEnd() == OutOfMemoryLine
                ? OutOfMemoryLine
                : ExhaustionLineStarts.FirstOrDefault(s => line.StartsWith(s, StringComparison.Ordinal)))
            .FirstOrDefault(signature => signature is not null);

    /// Whether a repeat of a job changed anything an operator concludes
    /// from: the outcome, the test counts or the set of failed tests.
    public static BuildRepeat CompareRepeat(BuildJobRecord prior, BuildJobRecord current)
    {
        var differences = new List<string>();
        // Every difference the repeat holds, so the items an operator reads
        // are the catalogued messages rather than strings assembled here.
        if (prior.Outcome != current.Outcome)
        {
            differences.Add(ConductorMessages.Text("build.verdict.repeat#outcome",
                ("prior", prior.Outcome),
                ("current", current.Outcome)));
        }
        if (prior.Tests != current.Tests)
        {
            differences.Add(ConductorMessages.Text("build.verdict.repeat#tests",
                ("prior", Counts(prior.Tests)),
                ("current", Counts(current.Tests))));
        }

        var priorFailed = FailedTestNames(prior);
        var currentFailed = FailedTestNames(current);
        if (!priorFailed.SetEquals(currentFailed))
        {
            differences.Add(ConductorMessages.Text("build.verdict.repeat#failed",
                ("prior", string.Join(", ", priorFailed.Order(StringComparer.Ordinal))),
                ("current", string.Join(", ", currentFailed.Order(StringComparer.Ordinal)))));
        }

        return new BuildRepeat(prior.Id, differences.Count > 0, differences);
    }

    /// All names, including one failing in both — the caller asked "what
    /// changed", and a failure that stayed is not an answer to that.
    static HashSet<string> FailedTestNames(BuildJobRecord job) => (job.Steps ?? Array.Empty<BuildStepResult>())
        .SelectMany(s => s.FailedTests ?? Array.Empty<FailedTest>())
        .Select(t => t.Name)
        .ToHashSet(StringComparer.Ordinal);

    static string Counts(TestCounts? t) => t is null
        ? ConductorMessages.Text("build.verdict.repeat#part.counts.none")
        : $"total={t.Total} passed={t.Passed} failed={t.Failed} skipped={t.Skipped}";

    internal static string DescribePlan(IReadOnlyList<string>? steps) => steps is null
        ? ConductorMessages.Text("build.verdict.plan.drift#part.unregistered")
        : "[" + string.Join(" ; ", steps) + "]";
}
