/*
 * Records the outcome of one review CLI run for a case, model and arm: exit status, timing,
 * workspace identity, captured output, tool and loop signals, and retry, usage and drain
 * summaries. InstrumentBlock is not stored. It is recomputed on each read by passing a subset of
 * the fields to RunInstrumentBlock.Resolve. NotRun builds a row that carries only workspace
 * identity and setup data.
 */
using PriroTec.ProbeSuite.Orchestration.Cli;

namespace PriroTec.ProbeSuite.Orchestration.Review;

/// <summary>
/// Usage and ProcessDrain default to null, so callers that have no ledger or drain result can omit
/// them.
/// </summary>
public sealed record ReviewCliRunResult(
    string CaseName,
    string ModelKey,
    string Arm,
    int ExitCode,
    bool TimedOut,
    TimeSpan Duration,
    bool SawToolUse,
    bool Malformed,
    string RunDir,
    string WorktreeDir,
    string BaselineSha,
    string ApplyMode,
    string CommandLine,
    string Stdout,
    string Stderr,
    IReadOnlyList<string> ToolSurface,
    CliAmbientSurface? Ambient,
    bool LoopCut,
    int LoopRepeatCount,
    string? LoopTool,
    CliApiRetrySummary? ApiRetries,
    string? SetupBlock,
    string? TerminalError,
    bool CleanExit,
    // Per-run prompt/output token counts from the CLI's usage ledger. Null on a NOT_RUN row.
    CliUsageProfile? Usage = null,
    // Outcome of the post-exit process-tree drain. Null on a NOT_RUN row.
    CliProcessDrain? ProcessDrain = null)
{
    // Resolved by the shared RunInstrumentBlock composer.
    public string? InstrumentBlock => RunInstrumentBlock.Resolve(
        SetupBlock, TimedOut, Duration, Malformed, LoopCut, LoopRepeatCount, LoopTool,
        TerminalError, ApiRetries, CleanExit, ProcessDrain);

    /// <summary>
    /// ExitCode is -1 and CleanExit is false, with empty output and zero duration. SetupBlock is
    /// taken from the workspace, so it still reaches InstrumentBlock while every other input to
    /// Resolve is false, zero or null.
    /// </summary>
    public static ReviewCliRunResult NotRun(
        string modelKey,
        ReviewCase reviewCase,
        ReviewCliProbeOptions options,
        ReviewCliWorkspace workspace) => new(
            CaseName: reviewCase.Name,
            ModelKey: modelKey,
            Arm: options.Arm,
            ExitCode: -1,
            TimedOut: false,
            Duration: TimeSpan.Zero,
            SawToolUse: false,
            Malformed: false,
            RunDir: options.RunDirFor(reviewCase),
            WorktreeDir: workspace.WorktreeDir,
            BaselineSha: workspace.BaselineSha,
            ApplyMode: workspace.ApplyMode,
            CommandLine: "",
            Stdout: "",
            Stderr: "",
            ToolSurface: Array.Empty<string>(),
            Ambient: null,
            LoopCut: false,
            LoopRepeatCount: 0,
            LoopTool: null,
            ApiRetries: null,
            SetupBlock: workspace.SetupBlock,
            TerminalError: null,
            CleanExit: false,
            Usage: null,
            ProcessDrain: null);
}
