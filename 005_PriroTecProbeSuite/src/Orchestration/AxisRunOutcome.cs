namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// Outcome of one axis within a run. The runbook owns which axes are
/// run; this record only carries what actually happened so the runbook
/// can decide what to do next.
/// </summary>
public sealed record AxisRunResult(
    string AxisId,
    RunbookOutcomeClass Outcome,
    string? EvidencePath,
    int? ExitCode,
    string? Detail)
{
    /// <summary>Apparatus-shaped text for the axis topology (e.g. the
    /// wire-protocol name like <c>openai-chat-completions</c>). Harness
    /// adapters own the exact string; the framework only copies it verbatim.
    /// Null when the adapter did not assign one.</summary>
    public string? Topology { get; init; }

    /// <summary>Apparatus-shaped text for the reasoning structure
    /// (e.g. <c>Plain</c>, <c>Structured</c>, <c>ToolingCli</c>).
    /// Null when not assigned.</summary>
    public string? Reasoning { get; init; }

    /// <summary>Free text from the axis's own result (Score field).
    /// Null when the result never wrote a parseable score.</summary>
    public string? ScoreText { get; init; }

    /// <summary>Optional reviewer-facing explanation for the machine
    /// <see cref="Detail"/>.</summary>
    public CodedNote? DetailNote { get; init; }

    /// <summary>Optional context for <see cref="ScoreText"/>.</summary>
    public CodedNote? ScoreNote { get; init; }

    /// <summary>True when the axis was actually executed (Passed,
    /// RunCompleted, RunFailed, or Incomplete).</summary>
    public bool Ran => Outcome is RunbookOutcomeClass.Passed or
        RunbookOutcomeClass.RunCompleted or
        RunbookOutcomeClass.RunFailed or
        RunbookOutcomeClass.Incomplete;

    /// <summary>A deliberate "not in the running" marker: the axis is
    /// skipped on principle, not attempted and failed.</summary>
    public static AxisRunResult Skipped(string axisId, string reason) => new(
        axisId, RunbookOutcomeClass.SkippedByDecision, EvidencePath: null, ExitCode: null, Detail: reason);
}
