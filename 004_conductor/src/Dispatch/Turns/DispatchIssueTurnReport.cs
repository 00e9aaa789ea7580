/*
 * Carries the result of dispatching an issue turn as one immutable record: the session, dispatch
 * and worktree identity, the launch target with its source and evidence, permission mode and tool
 * lists, message size, birth reading, refresh list and warnings. Coordinator, profile,
 * return-address and lane details are trailing optional parameters that default to null, so
 * callers can leave them out.
 */
using System.Text.Json.Serialization;
using PriroTec.Conductor.Dispatch;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>Typed result for an issue-turn dispatch.</summary>
public sealed record DispatchIssueTurnReport(
    string SessionName,
    string DispatchId,
    string? Lane,
    string WorktreePath,
    string? Intent,
    string? IssueRef,
    int WorkOrdinal,
    string? Stage,
    string? LaunchTarget,
    string? LaunchTargetSource,
    string? LaunchTargetEvidence,
    string ReturnAddressSource,
    string ReturnJournalChannel,
    string SettingsPath,
    string PermissionMode,
    IReadOnlyList<string> AllowedTools,
    IReadOnlyList<string> DisallowedTools,
    int MessageChars,
    TurnBirthReading Birth,
    IReadOnlyList<string> Refreshed,
    IReadOnlyList<string> Warnings,
    string Message,
    string? CoordinatorTarget = null,
    string? CoordinatorTargetEvidence = null,
    IReadOnlyList<string>? StaleCoordinatorTurns = null,
    string? ExecutionProfile = null,
    string? Model = null,
    string? Effort = null,
    string? ProfileSource = null,
    string? ReturnAddress = null,
    double? IdentityAgeHours = null,
    string? CoordinatorSessionId = null,
    string? Surface = null,
    string? ProfileSlot = null,
    string? FallbackReason = null,
    IReadOnlyList<TurnPermissionEntry>? AllowedToolSources = null,
    TurnWaitCommand? WaitCommand = null,
    TurnLaneSelection? LaneSelection = null)
{
    /// <summary>
    /// Leaving this out of JSON output keeps it separate from the serialized report. It is not a
    /// constructor parameter, so it stays empty unless an object initializer or a with-expression
    /// sets it.
    /// </summary>
    [JsonIgnore]
    public string ResponseMessage { get; init; } = string.Empty;
}
