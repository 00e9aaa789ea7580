using PriroTec.AgentCli;
using PriroTec.ProbeSuite.Orchestration.Fixtures;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>
/// Settings for one Code-task probe run. Everything except the required paths
/// and run id has a default; callers adjust it with <c>with</c>.
/// </summary>
public sealed record CodeProbeOptions
{
    // Launches the child agent; defaults to the WSL launcher.
    public ClaudeCliLauncher Launcher { get; init; } = ClaudeCliLauncher.WslDefault;

    // The local model-server endpoint and its token.
    public string BaseUrl { get; init; } = "http://localhost:5100/local-anthropic";
    public string AuthToken { get; init; } = "lmstudio";

    /// <summary>
    /// The context window to declare to the child agent, overriding the one it
    /// would resolve itself. Null leaves the child's own resolution in place.
    /// </summary>
    public long? DeclaredContextTokens { get; init; }

    /// <summary>
    /// The per-request output-token cap handed to the child agent. Null leaves
    /// the launcher's own default in place.
    /// </summary>
    public long? MaxOutputTokens { get; init; }

    /// <summary>Root of the per-run output folders; required.</summary>
    public required string OutDir { get; init; }
    /// <summary>
    /// The run's identifier. Output folders key on it, and worktree folders on
    /// <see cref="WorktreeToken"/>, which is derived from it.
    /// </summary>
    public required string RunId { get; init; }

    /// <summary>
    /// The source checkout the agent prompt names and the ground truth tests.
    /// </summary>
    public required string RepoRoot { get; init; }
    /// <summary>Root under which the per-run worktrees are created.</summary>
    public string WorkRoot { get; init; } =
        Path.Combine(Path.GetTempPath(), "probe-ccli");
    /// <summary>
    /// When set, takes precedence over the scenario's and the default baseline
    /// (but not over a fixture's commit).
    /// </summary>
    public string? BaselineRefOverride { get; init; }

    /// <summary>Fallback baseline; the last resort is <c>"HEAD"</c>.</summary>
    public string BaselineRef { get; init; } = "HEAD";

    /// <summary>
    /// The baseline requested for <paramref name="scenario"/>: the fixture's
    /// commit, else the override, else the scenario's baseline, else
    /// <see cref="BaselineRef"/>.
    /// </summary>
    public string RequestedBaselineRef(CodeTaskScenario scenario) =>
        Fixture?.CommitSha ??
        BaselineRefOverride ??
        scenario.BaselineRef ??
        BaselineRef;

    /// <summary>
    /// Promoted baseline from the fixture pipeline. Left null, the request uses
    /// the override, scenario or default baseline instead.
    /// </summary>
    public ProbeFixtureBaseline? Fixture { get; init; }

    /// <summary>The .NET SDK used for worktree build/test commands.</summary>
    public required string DotnetPath { get; init; }

    /// <summary>Build project relative to <see cref="RepoRoot"/>.</summary>
    public string BuildProject { get; init; } =
        "client/conductor/service/conductor.csproj";

    /// <summary>Test project relative to <see cref="RepoRoot"/>.</summary>
    public string TestProject { get; init; } =
        "client/conductor/tests/conductor.Tests.csproj";

    /// <summary>The acceptance test directory relative to <see cref="RepoRoot"/>.</summary>
    public string AcceptanceStageDir { get; init; } =
        "client/conductor/tests/Acceptance";

    /// <summary>
    /// Scenario definitions; defaults to the <c>Scenarios</c> folder beside the
    /// assembly.
    /// </summary>
    public string ScenarioDir { get; init; } =
        Path.Combine(AppContext.BaseDirectory, "Scenarios");

    /// <summary><c>git</c> executable; resolved against PATH by the runner.</summary>
    public string GitPath { get; init; } = "git";

    /// <summary>Wall-clock cap for each build/test/show step.</summary>
    public TimeSpan LayerTimeout { get; init; } = TimeSpan.FromMinutes(20);

    /// <summary>Wall-clock cap for the child agent run.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(30);

    /// <summary>Number of repeated tool calls after which a loop is cut.</summary>
    public int LoopCutThreshold { get; init; } = 6;

    /// <summary>The arm this run belongs to.</summary>
    public string Arm { get; init; } = "orchestrator";

    /// <summary>
    /// When positive and shorter than <see cref="RunId"/>, the number of leading
    /// characters of the run id used in worktree paths.
    /// </summary>
    public int? WorktreeIdLength { get; init; }

    /// <summary>
    /// The run id, shortened to <see cref="WorktreeIdLength"/> characters when
    /// that is set and shorter than the id.
    /// </summary>
    public string WorktreeToken =>
        WorktreeIdLength is > 0 and var length && length < RunId.Length
            ? RunId[..length]
            : RunId;

    /// <summary>Worktree path: <c>WorkRoot/WorktreeToken/{task}-r{repeat}</c>.</summary>
    public string WorktreeDirFor(CodeTask task, int repeat) =>
        Path.Combine(WorkRoot, WorktreeToken, $"{task.Id}-r{repeat}");

    /// <summary>Per-repeat output folder: <c>OutDir/RunId/{task}-r{repeat}</c>.</summary>
    public string RunDirFor(CodeTask task, int repeat) =>
        Path.Combine(OutDir, RunId, $"{task.Id}-r{repeat}");

    /// <summary>
    /// Ground-truth options for one run, pinned to the run's worktree and
    /// baseline SHA.
    /// </summary>
    public CodeGroundTruthOptions GroundTruthFor(CodeProbeRunResult run) =>
        GroundTruthFor(run.WorktreeDir, run.BaselineSha);

    /// <summary>
    /// Ground-truth options for an existing worktree and a known baseline SHA.
    /// </summary>
    public CodeGroundTruthOptions GroundTruthFor(string worktreeDir, string baselineSha) =>
        new(worktreeDir, baselineSha, DotnetPath, BuildProject, TestProject,
            AcceptanceStageDir, ScenarioDir, LayerTimeout, GitPath);
}
