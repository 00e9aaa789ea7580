using System;
using System.Collections.Generic;

namespace PriroTec.Conductor.Work;

/// <summary>
/// One actionable item derived from a phase's Review/DoD text: review
/// § "Required follow-up actions" and phase/task DoD lines. <see cref="Category"/>
/// tags which list the text came from; <see cref="Text"/> is the item itself with the
/// leading checkbox marker stripped.
/// </summary>
public sealed record WorkFollowUp(string Category, string Text);

// Ikinci kopya: derlenen WorkPhase Work/WorkPhase.cs (cagiranlar onu kullanir).
#if SECOND_COPY
/// <summary>
/// One DAG phase as the unified UI needs it: the design task spec, the AI-written
/// review, the applied tweak, and every plan/review/tweak/resolve session row with its
/// provider-emitted tokens. Fields absent from the on-disk arc files (a session with no
/// finished_at/token-count lines, a pre-schema DAG) serialize as JSON null — the view
/// renders that as "—" (a task with no sessions → the empty-session label, all an honest
/// "—"), it never shows 0.
/// </summary>
public sealed record WorkPhase(
    int Number,
    string State,
    int? MaxRework,
    DateTimeOffset? FirstRunAt,
    DateTimeOffset? FinishedAt,
    TimeSpan? Duration,
    bool DurationIsUpperBound,
    DateTimeOffset? ApprovedAt,
    bool Approved,
    string TaskSpec,
    string? Review,
    string? PatchFollowUp,
    IReadOnlyList<WorkDagSession> Sessions,
    string SpecKind = "design",
    string? VerificationMarkdown = null,
    string? VerdictLabel = null,
    string? VerdictTone = null,
    IReadOnlyList<string>? RecommendationLines = null,
    IReadOnlyList<string>? DecisionLines = null,
    IReadOnlyList<WorkFollowUp>? FollowUps = null);
#endif

/// <summary>
/// One DAG session row — phases.json + outputs/ only, never .scratch/ (the
/// sidecars are discarded after each task, so nothing ever reads them; only the
/// per-task *.log carries byte totals, folded into <see cref="WorkTask.Summary"/>).
/// </summary>
public sealed record WorkDagSession(
    WorkActivityKind Kind,
    WorkSessionStatus Status,
    DateTimeOffset? StartedAt,
    DateTimeOffset? EndedAt,
    TimeSpan? Duration,
    WorkTokenUsage Tokens,
    string? Failure,
    string? AgentSummary,
    string? File,
    string Unit);

/// <summary>
/// One task in the unified issue view — a DAG phase shown first-class (not a
/// peer of subtasks). <see cref="PhaseCount"/> is the on-disk phase count (0 = no
/// design run yet → the view labels the task's sessions "Sessions" and shows no
/// lifecycle bar; <see cref="PhasesAbsenceParams"/> &amp; co. name why phases is null),
/// <see cref="SharedAcrossIssues"/> marks a DAG dir. Presentation fields (StatusGlyph,
/// DisplayNumber, phase label, StateLabel, timing/token strings…) are deliberately NOT
/// on the wire — the browser computes them from the *Code/State/TimeMs fields.
/// </summary>
public sealed record WorkTask(
    int Number,
    string TaskRef,
    string Title,
    string Status,
    int PhaseCount,
    int DoneCount,
    int ReviewCount,
    IReadOnlyList<WorkPhase>? Phases,
    WorkSummary Summary,
    IReadOnlyList<string> IssueRefs,
    bool SharedAcrossIssues,
    string? PhasesAbsence,
    string? PhasesAbsenceCode = null,
    IReadOnlyDictionary<string, object?>? PhasesAbsenceParams = null);

/// <summary>
/// One issue's unified progress view (PLAN.md is retired as a
/// source). <see cref="Progress"/>/<see cref="ProgressPercent"/> are the three-state
/// task progress ("N/M done", "N/M started", "Planning") and <see cref="AcceptanceVerdict"/>
/// / <see cref="CriteriaTotal"/> / <see cref="CriteriaApproved"/> the acceptance-criteria
/// verification — both derived server-side from the same counts; the conductor-local
/// sidecars (pipeline.json/eval.json) remain read-only *enrichment* for that block.
/// </summary>
public sealed record WorkIssue(
    string IssueRef,
    string Title,
    string Progress,
    int ProgressPercent,
    string AcceptanceVerdict,
    int CriteriaTotal,
    int CriteriaApproved,
    IReadOnlyList<WorkTask>? Tasks,
    IReadOnlyList<PriroTec.Conductor.Pending.PendingItem>? Pending,
    WorkSummary Summary,
    string? TasksAbsence,
    string? TasksAbsenceCode = null,
    IReadOnlyDictionary<string, object?>? TasksAbsenceParams = null,
    int? PhasesDone = null,
    int? PhasesTotal = null);
