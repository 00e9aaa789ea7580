/*
 * Immutable records carrying the requests and results for accepting a task phase, reading or
 * rerunning its accept gate, and aligning a lane; they hold data only, with no logic.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using PriroTec.Conductor.Dispatch.Builds;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record AcceptTurnRequest(
    int TaskNumber,
    int PhaseNumber,
    int? CarriedByPhase = null);

public sealed record ReadAcceptGateRequest(
    int TaskNumber, int PhaseNumber);

public sealed record RerunAcceptGateRequest(
    int TaskNumber, int PhaseNumber);

public sealed record AcceptGateRerunReport(
    string TaskRef, int TaskNumber, int PhaseNumber, string MergeCommit,
    string PriorRecordId, string RecordId,
    IReadOnlyList<string> RerunStages, IReadOnlyList<string> CarriedStages,
    BuildGateEvaluation BuildGate);

/// <summary>
/// When Hints is null it is left out of serialized JSON, so a reading without hints has no Hints
/// field.
/// </summary>
public sealed record AcceptGateReading(
    string TaskRef, int TaskNumber, int PhaseNumber, string MergeCommit,
    BuildGateEvaluation BuildGate,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Hints = null);

/// <summary>
/// SkipReason defaults to null when no reason is given.
/// </summary>
public sealed record LaneAlignment(
    string Lane, string Path, bool FastForwarded, string? SkipReason = null);
