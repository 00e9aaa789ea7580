using PriroTec.Conductor.Pending;

namespace PriroTec.Conductor.Work;

// One phase: its header facts joined to the agents (launches / binding lanes for
// this phase) and the queued open-question pendings assigned to it.
//
// Number is the join key between a phases.md `## Phase N - Name | Role | Status`
// header, a work_launches.intent "Phase: N - Name" prefix, a lane binding's
// phase_number, and an Open question's `**Phase:**` line. For the Unphased bucket
// Number is 0 (no phase header could ever carry it - headers parse from 1).
// Role and Status stay nullable.
public sealed record WorkPhase(
    int Number, string Name, string? Role, string? Status,
    bool HasCheckpoint, string ChecklistProgress,
    IReadOnlyList<WorkAgent> Agents, IReadOnlyList<PendingItem> Pending,
    WorkSummary Summary);
