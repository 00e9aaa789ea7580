namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>Summary of API attempts that did not produce a clean response.</summary>
public sealed record CliApiRetrySummary(
    int Count,
    int? LastErrorStatus,
    string? LastError,
    int TotalDelayMs);
