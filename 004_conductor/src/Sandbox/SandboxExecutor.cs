/*
 * Immutable records for a sandbox job: one holds its caller, status, timestamps, outcome and
 * captured result, and one summarizes that result.
 */
namespace PriroTec.Conductor.Sandbox;

/// <summary>
/// Every field is nullable, so a value that was never reported stays null instead of reading as
/// false or zero.
/// </summary>
public sealed record SandboxJobResultSummary(
    bool? Succeeded,
    bool? FinalSucceeded,
    string? Error,
    int? McpCalls,
    int? McpFailed,
    string? CredSource);

public sealed record SandboxJobRecord(
    string Id,
    SandboxCaller Caller,
    string JobName,
    SandboxJobStatus Status,
    DateTimeOffset QueuedAt,
    DateTimeOffset? StartedAt = null,
    DateTimeOffset? FinishedAt = null,
    SandboxJobOutcome? Outcome = null,
    SandboxJobClass? Class = null,
    string? Code = null,
    string? Note = null,
    int? ExitCode = null,
    SandboxJobResultSummary? Summary = null,
    string? ResultBody = null,
    long? ResultBytes = null,
    bool ResultTruncated = false,
    string? OutputTail = null,
    string? Image = null,
    bool PartialWritePossible = false,
    DateTimeOffset? ServiceRestartedAt = null)
{
    /// <summary>
    /// Only the Done status counts as terminal; every other status returns false.
    /// </summary>
    public bool IsTerminal => Status == SandboxJobStatus.Done;
}
