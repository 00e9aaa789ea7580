/*
 * Holds one dispatched turn's ledger row: its identity, session, execution profile, birth and
 * usage measurements, close details and dispatch-review outcome. The methods compute nothing
 * stored. Each one rebuilds the turn's binding from the task, phase and issue-work columns through
 * Bound, then formats a reference or address from whichever binding results.
 */
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Only DispatchId through CreatedAt are required. BirthOutcome starts as "pending", and every
/// later column defaults to null until measurement or closing fills it.
/// </summary>
public sealed record TurnLedgerEntry(
  string DispatchId,
  string TurnId,
  string SessionName,
  string SessionId,
  string Project,
  int? TaskNumber,
  int? PhaseNumber,
  string Lane,
  string Target,
  string Intent,
  string WorktreePath,
  string CounterpartAddress,
  string CoordinatorAddress,
  DateTimeOffset CreatedAt,
  DateTimeOffset? ClosedAt = null,
  string? ExecutionProfile = null,
  string? Model = null,
  string? Effort = null,
  string? ProfileSource = null,
  IReadOnlyList<TurnProfileApplication>? ProfileEvidence = null,
  string? TaskRef = null,
  string? CoordinatorSessionId = null,
  string BirthOutcome = "pending",
  string? BirthNote = null,
  DateTimeOffset? BirthMeasuredAt = null,
  string? UsageStatus = null,
  string? UsageNote = null,
  DateTimeOffset? UsageMeasuredAt = null,
  string? Surface = null,
  string? ProfileSlot = null,
  string? FallbackReason = null,
  string? Catalog = null,
  string? LaunchMessage = null,
  string? ExecutionFailure = null,
  string? KeyId = null,
  string? BuildJobId = null,
  string? ClosedBy = null,
  string? CloseArm = null,
  string? CloseReason = null,
  // v12 hesap: kapanişta işlenen dispatch-review işi, işin verdiği karar ve o işin faz
  // olarak ödediği durum.
  long? DispatchReviewId = null,
  string? DispatchReviewResult = null,
  // Okunan `tasks.phases_json.status`.
  string? DispatchPhaseStatus = null,
  string? IssueRef = null,
  int? IssueWorkOrdinal = null,
  string? IssueWorkStage = null,
  TurnSkillEvidence? SkillEvidence = null,
  string? AreaSource = null,
  string? AreaKey = null,
  string? AreaScope = null,
  TurnLaneSelection? LaneSelection = null,
  // v11 varış kapanışı. `UsageNoteCode`/`UsageNoteParams` `UsageNote`'un yapısal biçimi: metin
  // çevrilemez, o yüzden yüzeyin ürettiği ad ve alanlar gider.
  string? UsageNoteCode = null,
  IReadOnlyDictionary<string, object?>? UsageNoteParams = null,
  IReadOnlyList<TurnCoordinatorHandoff>? CoordinatorHandoffs = null,
  TurnSkillExclusion? SkillExclusion = null)
{
  // Only AreaSource and AreaKey reach PhaseArea.FromColumns, so AreaScope has no effect on the
  // result.
  public PhaseArea Area() => PhaseArea.FromColumns(AreaSource, AreaKey);

  // A phase binding yields the task reference or task number. An issue-work binding yields the
  // bare issue reference, and any other binding falls back to its own Describe text.
  public string RefOrNumber() => Bound() switch
  {
    TurnRecordBinding.Phase phase => PhaseTaskContext.RefOrNumber(TaskRef, phase.TaskNumber),
    TurnRecordBinding.IssueWork issue => issue.IssueRef,
    var other => other.Describe(),
  };

  // This extends RefOrNumber with the position inside the work. For example, phase 3 of a task
  // appends " F3", and ordinal 2 of issue work appends " calisma 2".
  public string Address() => Bound() switch
  {
    TurnRecordBinding.Phase phase => $"{PhaseTaskContext.RefOrNumber(TaskRef, phase.TaskNumber)} F{phase.PhaseNumber}",
    TurnRecordBinding.IssueWork issue => $"{issue.IssueRef} calisma {issue.Ordinal}",
    var other => other.Describe(),
  };

  // The binding is rebuilt on every call and never cached, so a copy made with `with` that changes
  // these five columns binds differently.
  public TurnRecordBinding Bound() =>
    TurnRecordBinding.Of(TaskNumber, PhaseNumber, IssueRef, IssueWorkOrdinal, IssueWorkStage);

  public bool IsIssueTurn() => Bound() is TurnRecordBinding.IssueWork;
}
