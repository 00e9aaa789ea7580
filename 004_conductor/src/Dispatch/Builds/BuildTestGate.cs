using PriroTec.ChildProcess;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

public sealed record BuildStepProgress(string Name, DateTimeOffset StartedAt, DateTimeOffset? FinishedAt = null,
    int? ExitCode = null)
{
    /// <summary>When the step finished, or when it started while it has not finished yet.</summary>
    public DateTimeOffset LastWrittenAt => FinishedAt ?? StartedAt;
}

public sealed record BuildAcceptLink(string Stage, string? BaselineJobId = null, string? BaselineAbsence = null)
{
    public const string Uretici = "uretici";

    public const string Taban = "taban";

    public const string Sonuc = "sonuc";
}

public sealed record BuildStepResult(string Name, BuildGateRun Run, long DurationMs, string? Reporter = null,
    TestCounts? Tests = null, string? Note = null,
    IReadOnlyList<BuildDiagnostic>? Diagnostics = null, IReadOnlyList<FailedTest>? FailedTests = null,
    TestTimings? Timings = null, SkippedTestReport? SkippedTests = null,
    IReadOnlyList<CodedPart>? NoteParts = null)
{
    public static string NoTestsNote => ConductorMessages.Text("build.note.step.no.tests");

    /// <summary>
    /// True when the step produced a clean run yet reported no test surface at all.
    /// Strict: a failed or reporter-missing step is not this step.
    /// </summary>
    public bool RanNoTests => Reporter is not null && Run.Green && Tests?.Total == 0;

    /// <summary>The reporter note parts joined into one line, or null when there are none.</summary>
    public string? ReporterNote() =>
        ReporterNoteParts() is { Count: > 0 } parts ? string.Join("; ", parts.Select(p => p.Text)) : null;

    /// <summary>Reporter warnings: the count inconsistency first, then the no-tests note.</summary>
    public IReadOnlyList<CodedPart> ReporterNoteParts()
    {
        CodedText?[] warnings =
        [
            Tests?.InconsistencyCoded(),
            RanNoTests
                ? CodedText.Of("build.step.note.no.tests", NoTestsNote)
                : null
        ];
        return warnings
            .OfType<CodedText>()
            .Select(p => p.Part("note"))
            .ToList();
    }
}

/// <summary>
/// Tests whose project sits inside a worktree's build scope yet is never build-verified.
/// </summary>
public sealed record BuildUncoveredTests(int Total, IReadOnlyList<string> Projects, bool UpperBound)
{
    public static BuildUncoveredTests From(WorktreeScopeCoverage coverage) =>
        new(coverage.TestProjects.Count, coverage.TestProjects, coverage.IncompleteGraphs > 0);

    /// <summary>
    /// Trims the project list to at most <paramref name="limit"/> entries; the total count is kept.
    /// </summary>
    public BuildUncoveredTests Trim(int limit = 10) =>
        Projects.Count <= limit ? this : this with { Projects = Projects.Take(limit).ToList() };
}

public sealed record BuildLockHash(string Path, string Hash, string Action);
