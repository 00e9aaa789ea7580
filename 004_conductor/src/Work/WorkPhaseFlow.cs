using PriroTec.Conductor.Pending;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
namespace PriroTec.Conductor.Work;

/// <summary>One per-phase flow event, sourced only from workbench facts: the source-row human turns,
/// the build head/verdict, the review head/classification, and the single parseable
/// workbench-accept marker rows. Status-vocabulary text is rendered verbatim; nothing is branched
/// on.</summary>
public sealed record WorkFlowEvent(
    string Kind,
    DateTimeOffset At,
    WorkFlowTurn? Turn = null,
    WorkFlowClose? Close = null,
    WorkFlowBuild? Build = null,
    WorkFlowReview? Review = null,
    WorkFlowAccept? Accept = null);

/// <summary>One parsed workbench-accept source row, physical-signature-joined to the already-read
/// source-artifact set and the accepted task/phase. Nothing is surfaced from an unjoined or
/// out-of-range row.</summary>
public sealed record WorkFlowAccept(
    string Id,
    string MergeCommit,
    string ProducerCommit,
    string BaselineCommit,
    string ProducerJobId,
    string BaselineJobId,
    string ResultJobId,
    bool Intent,
    string RerunOf);

/// <summary>One readable source artifact's per-phase item count and a pending failure when its
/// absence was legitimate. The flow's fixed presentation labels are machine values for the view to
/// translate; Absence/failure wording is already in the response language.</summary>
/// <param name="AbsenceCode">Durable absence classification for a legitimately unreadable turns/builds artifact:
/// Unsupported, Malformed, or TooLarge.</param>
public sealed record WorkFlowSource(
    string Source,
    bool Read,
    int Count,
    PendingSourceFailure? Failure,
    /// <summary>Machine-readable presentation code for a legitimately absent turns/builds artifact (e.g.,
    /// "none at this path", "missing 'turns' section"). Null when present or when Failure carries the
    /// typed classification.</summary>
    string? Absence,
    string? AbsenceCode = null,
    /// <summary>Structured parameters for the Absence code: path, file name, or section key.</summary>
    IReadOnlyDictionary<string, object>? AbsenceParams = null)
{
    public const string Turns = "turns";
    public const string Builds = "builds";
    public const string Accepts = "accepts";
    public const string Reviews = "reviews";
}

/// <summary>The Work-Flow Visualization flow for one phase, reconstructed from state every
/// conductor holds anyway.</summary>
public sealed record WorkPhaseFlow(
    int TaskNumber,
    string TaskRef,
    int PhaseNumber,
    IReadOnlyList<WorkFlowEvent> Events,
    IReadOnlyList<WorkFlowSource> Sources,
    DateTimeOffset ReadAt);

public static class WorkPhaseFlowEndpoints
{
    public static async Task<IResult> Get(
        [FromQuery(Name = "task")] int? task,
        [FromQuery(Name = "phase")] int? phase,
        WorkPhaseFlowReader reader,
        CancellationToken ct)
    {
        WorkPhaseFlow flow = await reader.ReadAsync(task, phase, ct);
        return Results.Ok(flow);
    }
}
