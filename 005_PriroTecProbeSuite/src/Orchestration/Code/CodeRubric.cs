using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>
/// How a code task's repeats roll up into a verdict. <c>MinGradableRepeats</c> is
/// the floor of gradable repeats below which the task is <c>noise</c>, never a pass —
/// the race's ≥5 floor, enforced here so a 1-passed-1-run-failed task (the
/// flow-state-gate case) can never read as a clean pass.
/// </summary>
public sealed record CodeTaskVerdictRule(
    [property: JsonPropertyName("minGradableRepeats")] int MinGradableRepeats,
    [property: JsonPropertyName("onMixed")] string OnMixed)
{
    public const string UnstableOutcome = "unstable";
}

/// <summary>
/// Which trials count in the verdict denominator. An infra-aborted run never
/// counts; <c>runFailed</c> counts by default — a run that genuinely failed against the
/// task is a scored outcome, and dropping it is the survivorship behaviour the race
/// rejected. Thresholds ride the rubric: the round-4 recommendation is a 0.70 task
/// floor with the run floor an independent config axis, defaulting to the task floor.
/// </summary>
public sealed record CodeDenominatorRule(
    [property: JsonPropertyName("counted")] IReadOnlyList<string> Counted,
    [property: JsonPropertyName("excluded")] IReadOnlyList<string> Excluded,
    [property: JsonPropertyName("coverageFloor")] double CoverageFloor,
    [property: JsonPropertyName("runCoverageFloor")] double RunCoverageFloor);

/// <summary>
/// The post-agent change gate's verdict: the changed paths of whatever finished
/// the task against <see cref="CodeWorkspace.BaselineSha"/> indexed against
/// <see cref="CodeTaskDefinition.AllowedPaths"/>. Out-of-scope or off-box paths are a
/// <i>violation</i> — the run is discarded and scored as a miss, restoring what the
/// authorizer's pre-walk gate did — and the code is gradeable (mirroring the
/// authorizer's quality_floor exit): a violating run still earns <c>reviewQuality</c> and
/// <c>sessionHealth</c>, capability diagnostics rather than an averaged-away zero. Inside
/// the frame but outside the declared surface is merely observable.
/// </summary>
public sealed record CodeChangeGateVerdict(
    bool Passed,
    int ChangedFileCount,
    IReadOnlyList<string> ViolationCodes,
    IReadOnlyList<string> ObservationCodes);

/// <summary>
/// A code task's rehomed workspace: the ledger's git repo worktreed at a baseline,
/// frozen fixtures overlaid and setup run — the <see cref="CodeWorkspace"/> every precheck
/// keys against and the only cwd surface an agent ever sees. One substrate governs every
/// code-task verdict, so every task shares the baseline; a stale one is rejected rather
/// than silently auto-rebased. <see cref="SetupBlock"/> set means setup failed and the
/// workspace must not be used. <see cref="PrunedPaths"/> names agent-doc files wiped
/// during worktree detachment — a control-frame substrate defect by construction: a
/// visible, structured signal rather than a silent removal.
/// </summary>
public sealed record CodeWorkspace(
    string WorktreeDir,
    string BaselineSha,
    string? SetupBlock = null,
    IReadOnlyList<string>? PrunedPaths = null)
{
    public bool Ready => SetupBlock is null;
}
