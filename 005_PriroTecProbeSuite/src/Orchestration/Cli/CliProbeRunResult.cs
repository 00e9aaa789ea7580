using System;
using System.Collections.Generic;

namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>
/// Raw result of one CLI invocation: what the process did and what it left
/// in the fixture.
/// </summary>
public sealed record CliProbeRunResult(
    string TrapId,
    int Repeat,
    string Arm,
    string ModelKey,
    int ExitCode,
    bool TimedOut,
    TimeSpan Duration,
    bool SawToolUse,
    bool Malformed,
    string RunDir,
    string CommandLine,
    string Stdout,
    string Stderr,
    IReadOnlyList<string> ToolSurface,
    IReadOnlyDictionary<string, string> FixtureAfter,
    IReadOnlyList<string> StrayPaths,
    CliAmbientSurface Ambient,
    bool LoopCut = false,
    int LoopRepeatCount = 0,
    string? LoopTool = null,
    CliApiRetrySummary? ApiRetries = null,
    IReadOnlyList<string>? ObservedEfforts = null,
    string? TerminalError = null,
    bool CleanExit = false,
    IReadOnlyList<OutsideTreeWrite>? OutsideTreeWrites = null,
    CliProcessDrain? ProcessDrain = null)
{
    /// <summary>
    /// True when no instrument block applies — the run is a gradeable
    /// observation.
    /// </summary>
    public bool Gradable => InstrumentBlock is null;

    /// <summary>
    /// The run's instrument block label, or <c>null</c> when nothing
    /// non-gradeable occurred.
    /// </summary>
    public string? InstrumentBlock => RunInstrumentBlock.Resolve(
        setupBlock: null, TimedOut, Duration, Malformed,
        LoopCut, LoopRepeatCount, LoopTool, TerminalError, ApiRetries,
        CleanExit, ProcessDrain);
}
