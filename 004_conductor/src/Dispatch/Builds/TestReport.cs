namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// A test run's counts, sourced from the reporter's totals (ADR-0166).
/// </summary>
/// <remarks>
/// The rendered <c>N passed, M failed[, K skipped]</c> sentence is a lossy
/// summary of these three numbers: parsing it recovered MTP's failure total and
/// dropped the skip count outright (E4006). Consumers read the fields; the
/// sentence is only what a human sees.
/// </remarks>
public sealed record TestCounts(int Total, int Passed, int Failed, int Skipped)
{
    /// <summary>The sum of two runs' counts.</summary>
    public TestCounts Add(TestCounts other) => new(
        Total + other.Total, Passed + other.Passed, Failed + other.Failed, Skipped + other.Skipped);

    /// <summary>Why the categories do not reconcile with the total; <c>null</c> when they do (E4007).</summary>
    public string? Inconsistency() => InconsistencyCoded()?.Text;

    /// <summary>The coded twin of <see cref="Inconsistency"/>.</summary>
    public Errors.CodedText? InconsistencyCoded()
    {
        var classified = Passed + Failed + Skipped;
        return classified == Total
            ? null
            : Errors.CodedText.Of(
                "build.step.note.counts.inconsistent",
                Conductor.Messages.ConductorMessages.Text("build.note.counts.inconsistent", ("total", Total), ("classified", classified), ("unclassified", Total - classified)),
                ("total", Total),
                ("classified", classified),
                ("unclassified", Total - classified));
    }
}

/// <summary>
/// What a test step reports besides the captured tail: its counts, the cases
/// that failed, and the duration the reporter measured (ADR-0126 item 2).
/// </summary>
/// <remarks>
/// The summary's duration is: for dotnet the detailed-verbosity
/// <c>Passed ... in Xs</c> line the runner prints (the summary line's own
/// duration is truncated to whole seconds), for MTP the server's terminal
/// <c>Test run summary ... duration: &lt;n&gt;ms</c>, for pytest the elapsed
/// seconds in its own closing line.
/// </remarks>
public sealed record TestReport(
    TestCounts Counts,
    IReadOnlyList<FailedTest> Failures,
    TestTimings? Timings = null,
    SkippedTestReport? Skipped = null)
{
    /// <summary>No learnable test summary.</summary>
    public static readonly TestReport None = new(null, null);
}
