using PriroTec.AgentCli;
using PriroTec.ProbeSuite.Orchestration.Fixtures;

namespace PriroTec.ProbeSuite.Orchestration.Review;

/// <summary>
/// Everything the review adapter needs to run one full cell (the case corpus against one
/// model/backend/arm/fixture profile), supplied once and reused for every case in the run.
/// </summary>
public sealed record ReviewCliProbeOptions
{
    /// <summary>
    /// The launcher the review body runs under, defaulting to
    /// <see cref="ClaudeCliLauncher.WslDefault"/>.
    /// </summary>
    public ClaudeCliLauncher Launcher { get; init; } = ClaudeCliLauncher.WslDefault;

    /// <summary>
    /// The provider base URL for the per-run process environment.
    /// </summary>
    public string BaseUrl { get; init; } = "http://localhost:5100/local-anthropic";

    /// <summary>
    /// Optional separate base URL for harness evidence, instead of the model endpoint itself.
    /// </summary>
    public string? ObservationBaseUrl { get; init; }

    /// <summary>
    /// The auth token the review body uses for its own backend calls.
    /// </summary>
    public string AuthToken { get; init; } = "lmstudio";

    /// <summary>
    /// The root directory the artifact layout is created under.
    /// </summary>
    public required string OutDir { get; init; }

    /// <summary>
    /// The run set's id — one per full cell, shared by every case in it; the case name only
    /// becomes a leaf in <see cref="RunDirFor"/>.
    /// </summary>
    public required string RunId { get; init; }

    /// <summary>
    /// Path to the repository the run's checkouts derive from.
    /// </summary>
    public required string RepoRoot { get; init; }

    /// <summary>Tracked-case diff root, or <c>null</c> when none is set.</summary>
    public string? CaseDiffRoot { get; init; }

    /// <summary>Selected fixture profile.</summary>
    public ProbeFixtureBaseline Fixture { get; init; }

    /// <summary>
    /// The workspace root the per-case worktrees are created under, by default a folder in
    /// the temp directory.
    /// </summary>
    public string WorkRoot { get; init; } = Path.Combine(Path.GetTempPath(), "probe-dcli");

    /// <summary>
    /// Explicit fixed baseline override, or <c>null</c> for none.
    /// </summary>
    public string? BaselineRefOverride { get; init; }

    /// <summary>The <c>git</c> executable path — <c>"git"</c> by default.</summary>
    public string GitPath { get; init; } = "git";

    /// <summary>The per-session wall-time ceiling, 30 minutes by default.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(30);

    /// <summary>The loop-cut threshold, 6 by default.</summary>
    public int LoopCutThreshold { get; init; } = 6;

    /// <summary>
    /// The arm label of this cell. Defaults to <c>"orchestrator"</c>.
    /// </summary>
    public string Arm { get; init; } = "orchestrator";

    /// <summary>
    /// Whether this cell's rows are a <b>Frontier reference lane</b> row, defaulting to
    /// <c>false</c>.
    /// </summary>
    public bool Frontier { get; init; }

    /// <summary>
    /// This cell's run-context note. Empty (the default) means "no caveat to record for this
    /// cell".
    /// </summary>
    public string Note { get; init; } = "";

    /// <summary>
    /// The effective backend context budget this run was configured with, or <c>null</c> when
    /// not given.
    /// </summary>
    public long? BackendContextTokens { get; init; }

    /// <summary>The model's <i>specified</i> maximum context, or <c>null</c> when not
    /// given.</summary>
    public long? DeclaredContextTokens { get; init; }

    /// <summary>Optional per-run max-output override, or <c>null</c> for none.</summary>
    public long? MaxOutputTokens { get; init; }

    /// <summary>Per-case git worktree — <c>{WorkRoot}/{RunId}/{caseName}</c>.</summary>
    public string WorktreeDirFor(ReviewCase reviewCase)
        => Path.Combine(WorkRoot, RunId, reviewCase.Name);

    /// <summary>Per-case artifact tree — <c>{OutDir}/{RunId}/{caseName}</c>.</summary>
    public string RunDirFor(ReviewCase reviewCase)
        => Path.Combine(OutDir, RunId, reviewCase.Name);

    /// <summary>The <c>{OutDir}/{RunId}</c> directory — the run set's own outdir, which also holds
    /// the per-case subdirs.</summary>
    public string RunSetDir => Path.Combine(OutDir, RunId);
}
