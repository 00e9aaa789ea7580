using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Locks;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

public sealed record BuildResultView(
    string Id,
    BuildJobStatus Status,
    BuildTreeKind TreeKind,
    string Detail,
    IReadOnlyList<BuildDiagnostic> Errors,
    IReadOnlyList<FailedTest> FailedTests,
    int Omitted,
    IReadOnlyList<BuildWarningCount> WarningCodes,
    IReadOnlyList<BuildStepView> Steps,
    bool Evidence,
    BuildGateOutcome? Outcome = null, BuildMeasurementClass? Class = null,
    string? Note = null, string? Commit = null, bool? Dirty = null, TestCounts? Tests = null,
    BuildMeasurementIdentity? Identity = null, string? IdentityAbsence = null,
    BuildRepeat? Repeat = null, int? QueuePosition = null, long? QueueWaitMs = null,
    string? Platform = null, IReadOnlyList<BuildDiagnostic>? Warnings = null,
    IReadOnlyList<BuildLockHash>? Locks = null, IReadOnlyList<string>? Plan = null,
    string? SupersededBy = null, BuildSizeReport? SizeReport = null,
    SkippedTestReport? SkippedTests = null, BuildUncoveredTests? UncoveredTests = null,
    BuildTestPowerReport? TestPowerReport = null, BuildSubjectItemReport? SubjectItemReport = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Hints = null,
    BuildSequenceReport? SequenceReport = null, BuildMeasurementKind Kind = BuildMeasurementKind.Normal,
    BuildProbeView? Probe = null, string? ProbeTreeResidue = null,
    BuildOldCodeReport? OldCode = null)
{
    public const int DefaultItemLimit = 20;

    /// <summary>The literal wire vocabulary: `summary`/`warnings`/`all`. Owned here so every
    /// caller shares one canonical value set; an unknown value is a rejection, never a heuristic.</summary>
    public static BuildResultDetail ParseDetail(string? detail) => (detail ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "" or "summary" => BuildResultDetail.Summary,
        "warnings" => BuildResultDetail.Warnings,
        "all" => BuildResultDetail.All,
        _ => throw ConductorException.Rejected("build.detail.invalid",
            ConductorMessages.Text("build.detail.invalid", ("value", detail))),
    };

    public static BuildResultView From(BuildJobRecord job, BuildResultDetail detail = BuildResultDetail.Summary)
    {
        var steps = job.Steps ?? Array.Empty<BuildStepResult>();
        // `--detail all` is the ONLY sanctioned path to the unbounded lists — it sets this flag,
        // and then the item cap is lifted. Every other value (including any future unknown one) stays bounded.
        var all = detail == BuildResultDetail.All;
        var errorsAll = steps.SelectMany(s => s.Diagnostics ?? Array.Empty<BuildDiagnostic>())
            .Where(d => d.Severity == BuildDiagnosticSeverity.Error).Distinct().ToList();
        var warnings = steps.SelectMany(s => s.Diagnostics ?? Array.Empty<BuildDiagnostic>())
            .Where(d => d.Severity == BuildDiagnosticSeverity.Warning).Distinct().ToList();
        var failed = steps.SelectMany(s => s.FailedTests ?? Array.Empty<FailedTest>()).ToList();
        // The per-step skipped-test reports merge into ONE report; it is trimmed to the item
        // limit unless `--detail all` was asked for. Per-STEP detail stays on `BuildStepView.SkippedTests`.
        var skip = SkippedTestReport.Merge(steps.Select(s => s.SkippedTests));
        var omitted = 0;
        if (!all)
        {
            var d = Math.Min(errorsAll.Count, DefaultItemLimit);
            var f = Math.Min(failed.Count, DefaultItemLimit - d);
            omitted = (errorsAll.Count - d) + (failed.Count - f);
            errorsAll = errorsAll.Take(d).ToList();
            failed = failed.Take(f).ToList();
        }
        var codes = warnings.GroupBy(w => w.Code, StringComparer.OrdinalIgnoreCase)
            .Select(g => new BuildWarningCount(g.Key, g.Count())).OrderByDescending(c => c.Count)
            .ThenBy(c => c.Code, StringComparer.Ordinal).ToList();
        return new BuildResultView(job.Id, job.Status, job.TreeKind,
            detail.ToString().ToLowerInvariant(), errorsAll, failed, omitted,
            codes, steps.Select(s => Step(s, all)).ToList(), job.Evidence,
            job.Outcome, job.Class, job.Note, job.Commit, job.Dirty, job.Tests,
            job.Identity, job.IdentityAbsence, job.Repeat, job.QueuePosition,
            job.QueueWaitMs, job.Platform,
            detail == BuildResultDetail.Summary ? null : warnings,
            // `locks` and `plan` are carried only under `--detail all`.
            all ? job.Locks : null, all ? job.Plan : null, job.SupersededBy,
            // The per-package size table is kept whole under `--detail all`, otherwise trimmed.
            all ? job.SizeReport : job.SizeReport?.Trim(10),
            // The merged report is trimmed unless `--detail all` lifts the cap.
            !all ? skip?.Trim(DefaultItemLimit) : skip,
            // The liveness report is lifted ONLY under `--detail all`; every other path trims it.
            all ? job.UncoveredTests : job.UncoveredTests?.Trim(10),
            // The power evidence is whole under `--detail all`, otherwise trimmed.
            all ? job.TestPowerReport : job.TestPowerReport?.Trim(10),
            // The subject-item projection is lifted ONLY under all.
            all ? job.SubjectItemReport : job.SubjectItemReport?.Trim(10),
            // Hints are never carried by the build view.
            Hints: null,
            all ? job.SequenceReport : job.SequenceReport?.Trim(10),
            job.Kind,
            // The build probe view is built in full under `--detail all` and capped otherwise.
            job.Request.Probe is { } probe ? BuildProbeView.From(probe, all) : null,
            job.ProbeTreeResidue,
            // OldCode is on EVERY tier.
            job.OldCode);
    }

    private static BuildStepView Step(BuildStepResult step, bool all)
    {
        var failed = step.Diagnostics?.Any(d => d.Severity == BuildDiagnosticSeverity.Error) == true
            || (step.FailedTests?.Count ?? 0) > 0;
        var showDetail = all || (!step.Run.Green && !failed);
        return new BuildStepView(step.Name, step.DurationMs, step.Run.ExitCode, step.Tests, step.Note,
            all ? step.Run.Command : null, showDetail ? step.Run.OutputLines : null,
            showDetail ? step.Run.OutputTail : null, all ? step.Timings : null, step.NoteParts);
    }
}
