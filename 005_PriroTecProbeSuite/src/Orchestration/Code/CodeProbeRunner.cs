using PriroTec.AgentCli;
using PriroTec.ChildProcess;
using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration.Cli;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>What one agentic run produced. Besides the process outcome it
/// carries the tool names the stream exposed and the baseline's SHA of the
/// worktree the run started from.</summary>
///
/// <summary><see cref="Ambient"/> records the environment's ambient surface
/// that was layered on top of the task's configuration.</summary>
public sealed record CodeProbeRunResult(
    string TaskId,
    int Repeat,
    string Arm,
    string ModelKey,
    int ExitCode,
    bool TimedOut,
    TimeSpan Duration,
    bool SawToolUse,
    bool Malformed,
    string RunDir,
    string WorktreeDir,
    string BaselineSha,
    string CommandLine,
    string Stdout,
    string Stderr,
    IReadOnlyList<string> ToolSurface,
    CliAmbientSurface? Ambient = null,
    /// <summary>True when the loop detector aborted the run.</summary>
    bool LoopCut = false,
    /// <summary>Repeats observed by the loop detector.</summary>
    int LoopRepeatCount = 0,
    /// <summary>Tool the looping calls shared, or null.</summary>
    string? LoopTool = null,
    /// <summary>Summary of the run's api retry events (null tolerated).</summary>
    CliApiRetrySummary? ApiRetries = null,
    /// <summary>Non-null = the worktree setup failed and no agent was run
    /// (null = fine / unknown).</summary>
    string? SetupBlock = null,
    /// <summary>Terminal error detected for the run (null = none).</summary>
    string? TerminalError = null,
    /// <summary>True when the run ended with a clean exit.</summary>
    bool CleanExit = false,
    /// <summary>Stdout drain diagnostic of the child process (null = none).</summary>
    CliProcessDrain? ProcessDrain = null)
{
    /// <summary>Gradable iff no instrument block applies to the run.
    /// Computed, not stored, so every existing positional construction stays
    /// source-compatible.</summary>
    public bool Gradable => InstrumentBlock is null;

    /// <summary>Delegates to the shared <see cref="RunInstrumentBlock.Resolve"/>
    /// chain; null means the run is gradable.</summary>
    public string? InstrumentBlock =>
        RunInstrumentBlock.Resolve(
            SetupBlock, TimedOut, Duration, Malformed, LoopCut, LoopRepeatCount,
            LoopTool, TerminalError, ApiRetries, CleanExit, ProcessDrain);

    public static CodeProbeRunResult NotRun(string modelKey, CodeTask task, int repeat, CodeProbeOptions options, CodeWorkspace workspace)
        => new(task.Id, repeat, options.Arm, modelKey, -1, false, TimeSpan.Zero, false, false,
               options.RunDirFor(task, repeat), workspace.WorktreeDir, workspace.BaselineSha, "", "", "", Array.Empty<string>(), null,
               SetupBlock: workspace.SetupBlock);
}
