using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// One turn joined with everything giving it an independent power to refute.
/// </summary>
public sealed record TurnDetailReport(
    string TurnId,
    string Project,
    string TaskRef,
    int? TaskNumber,
    int? PhaseNumber,
    string Intent,
    string Lane,
    string Target,
    string CoordinatorAddress,
    string CoordinatorLiveness,
    string? CounterpartAddress,
    string? ExecutionProfile,
    string? Model,
    string? Effort,
    string? ProfileSource,
    IReadOnlyList<TurnProfileApplication> ProfileEvidence,
    string? SessionId,
    string? SessionName,
    string? Worktree,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? ClosedAt,
    bool RosterPresent,
    string? Standing = null,
    string? Evidence = null,
    bool? HostAlive = null,
    DateTimeOffset? StartedAt = null,
    double? AgeHours = null,
    long? TranscriptBytes = null,
    bool RosterMeasured = true,
    IReadOnlyList<string>? Warnings = null,
    string? CoordinatorSessionId = null,
    string? CoordinatorCurrentName = null,
    string? DispatchId = null,
    TurnBirthReading? Birth = null,
    TurnBuildState? Build = null,
    string? ClosedBy = null,
    string? CloseArm = null,
    string? IssueRef = null,
    int? IssueWorkOrdinal = null,
    string? IssueWorkStage = null,
    TurnLaneBuild? LaneBuild = null,
    string? EvidenceCode = null,
    IReadOnlyDictionary<string, object?>? EvidenceParams = null,
    IReadOnlyList<CodedPart>? EvidenceParts = null,
    IReadOnlyList<CodedPart>? WarningParts = null);
