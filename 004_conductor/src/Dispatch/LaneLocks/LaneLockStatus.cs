using System;
using System.Collections.Generic;
using PriroTec.Conductor.Dispatch.Builds;

namespace PriroTec.Conductor.Dispatch.LaneLocks;

/// <summary>The authenticated-lane status shape for a lock. The queue-level status
/// (`queue_position`) is deliberately absent — a lane caller needs only its own
/// job's state.</summary>
public sealed record LaneLockJob(
    string Id,
    string Project,
    string Lane,
    int TaskNumber,
    int PhaseNumber,
    string TaskRef,
    string Tree,
    string Status,
    DateTimeOffset RequestedAt,
    IReadOnlyList<LaneLockPackageResult> Packages,
    DateTimeOffset? FinishedAt = null,
    string? Outcome = null,
    string? Class = null,
    string? Note = null,
    BuildWaitCommand? WaitCommand = null)
{
    public bool IsDone => Status == "done";
}
