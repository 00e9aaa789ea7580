namespace PriroTec.Conductor.Dispatch.LaneLocks;

/// <summary>
/// Acquisition request payload for a lane lock.
/// </summary>
public sealed record LaneLockRequest(
    string Project,
    string Lane,
    int TaskNumber,
    int PhaseNumber,
    string TaskRef,
    string Tree,
    IReadOnlyList<string> Packages,
    string? PlanNote = null);
