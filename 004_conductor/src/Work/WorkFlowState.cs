using PriroTec.Conductor.Dispatch.Builds;

namespace PriroTec.Conductor.Work;

/// <summary>
/// One turn in a work flow, projected from a durable dispatch-turn record. Editable facts
/// (<see cref="Intent"/>) stay distinct from recorded turn facts (<see cref="Lane"/>,
/// <see cref="BirthOutcome"/>): a dispatch's spec can move, a created-turn fact cannot.
/// </summary>
public sealed record WorkFlowTurn(
    string DispatchId,
    string TurnId,
    string TurnName,
    string Intent,
    string Lane,
    string BirthOutcome,
    string Model,
    string ExecutionProfile);

/// <summary>
/// The authoritative close record for a work flow. <see cref="Recorded"/> is <c>true</c> only
/// when the master delivered by merge and a close record exists — the state is derived from
/// that record, never asserted. <see cref="CloseArm"/> names the shipped terminal the close
/// rode through (<c>flow_close</c>, or <c>conductor_close</c> when the manual escape hatch
/// drove it), so the manual escape stays in the facts without being rendered as a routine
/// arm (v50 close-record discipline).
/// </summary>
public sealed record WorkFlowClose(
    string Reason,
    string ClosedBy,
    string CloseArm,
    bool Recorded);

/// <summary>
/// One durable flow-aware build over the flow subject (a tip worker tree or a master close
/// tree), mirrored verbatim from build_jobs at render time (work-flow-over-build-job-subjects
/// v53 U4). Learning status, the gate outcome, and the classification are passed through as
/// recorded — never inferred from agent prose, never softened. In-flight states are labelled;
/// a failed/errored/interrupted/stale build is a failing build, never a fallback build.
/// </summary>
public sealed record WorkFlowBuild(
    string JobId,
    BuildTreeKind TreeKind,
    string Trigger,
    string AcceptLeg,
    string Commit,
    BuildJobStatus Status,
    BuildGateOutcome? Outcome,
    BuildMeasurementClass? Class,
    TestCounts Tests,
    DateTimeOffset QueuedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    string DispatchId,
    BuildMeasurementKind Kind = BuildMeasurementKind.Normal);

/// <summary>
/// A recorded master review result, when one exists over the flow's tip. Never asserted from
/// a categorical label — the result string is the recorded value or <see cref="ReviewResult.NotRecorded"/>.
/// </summary>
public sealed record WorkFlowReview(
    long? ReviewId,
    string Result,
    string Actor,
    string IdentityKey,
    string DispatchId);
