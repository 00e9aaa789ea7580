namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>Task headline row (no phases).</summary>
public sealed record TaskSummary(
    int Number,
    string Title,
    string Status,
    string OwnerRole,
    string Type,
    int Priority,
    string Project,
    string App,
    string Module,
    int PhaseCount,
    int DoneCount,
    int ReviewCount,
    int? ProjectNumber = null,
    string? TaskRef = null,
    DateTimeOffset? CreatedAt = null,
    DateTimeOffset? LastActivityAt = null);

/// <summary>Single phase summary as embedded in task detail responses.</summary>
public sealed record PhaseSummary(
    int Number,
    string Name,
    string Role,
    string Status,
    bool HasCheckpoint,
    string Scope,
    string WorkType,
    string Stack,
    string ChecklistProgress,
    int? DependsOn = null);

/// <summary>Cross-phase aggregated event timeline for a task.</summary>
public sealed record TaskTimeline(
    string TaskRef,
    string Project,
    IReadOnlyList<TaskTimelinePhase> Phases);

/// <summary>One phase within the cross-phase task timeline.</summary>
public sealed record TaskTimelinePhase(
    int Number,
    IReadOnlyList<TaskTimelineEvent> Events);
