using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>What one dispatch turn launched, and the identity the launcher believed.</summary>
/// <param name="IdentityAgeHours">
/// Hours since <see cref="IdentityChecks.RecheckedAt"/> when the turn was admitted,
/// or <c>null</c> when the turn started no recheck. Unlike the gap count this is
/// how long this physical script has been pasted into buffer, so a turn submitted
/// the moment an inactive session resumed reads <c>0</c> even though its saved
/// script is hours old.
/// </param>
/// <param name="ResponseMessage">
/// The message to hand back to the caller in the tool result. The constructor
/// does not fill it from <see cref="Message"/>; it is set with an initializer.
/// Once a script is saved to a file the two diverge:
/// <see cref="Message"/> stays the full text delivered in-character for the
/// journal, and this carries the short pointer the MCP returns. That keeps the
/// <c>.724</c> size guard intact without binding its threshold to an MCP limit
/// it does not control.
/// </param>
public sealed record DispatchTurnReport(
    string SessionName,
    string DispatchId,
    string Lane,
    string WorktreePath,
    string Intent,
    string? TaskRef,
    int PhaseNumber,
    string LaunchTarget,
    string LaunchTargetSource,
    string LaunchTargetEvidence,
    string ReturnAddressSource,
    string ReturnJournalChannel,
    string SettingsPath,
    string PermissionMode,
    IReadOnlyList<string> AllowedTools,
    IReadOnlyList<string> DisallowedTools,
    int MessageChars,
    TurnBirthReading Birth,
    IReadOnlyList<string> Refreshed,
    IReadOnlyList<string> Preflight,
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
    string? CoordinatorTakeover = null,
    TurnVerifyBuild? VerifyBuild = null,
    string? Surface = null,
    string? ProfileSlot = null,
    string? FallbackReason = null,
    IReadOnlyList<TurnPermissionEntry>? AllowedToolSources = null,
    TurnWaitCommand? WaitCommand = null,
    TurnLaneSelection? LaneSelection = null,
    TurnAreaChoice? AreaChoice = null,
    TurnReviveCandidate? ReviveCandidate = null,
    string? PhaseTakeover = null,
    IReadOnlyList<string>? Hints = null)
{
    /// <summary>
    /// Found guidance for this attempt that surfaced without being discarded: the
    /// expanded procedural load-bearing conditions on the task, guidance injected
    /// at an engage point, the fold-back obligation when the read step was narrowed,
    /// and a verify-build launch observed to have missed its configured build. A
    /// narrowed turn's shape is printed under the guidance list rather than here, so
    /// it is unmissable. Omitted when empty so the payload of a clean launch stays
    /// unchanged; null rather than an empty list, because the tool result is built
    /// only as error or success and an empty <c>hints</c> key would read as a found
    /// list that found nothing.
    /// </summary>
    /// <remarks>
    /// Non-fatal by design: these are facts the launcher believed, not refusals. An
    /// error carrying them would punish a caller already past the gate they name.
    /// See <c>.764</c>.
    /// </remarks>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Hints { get; init; } = Hints;

    [JsonIgnore]
    public string? ResponseMessage { get; init; }
}
