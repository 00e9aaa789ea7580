using System;
using System.Text.Json;

namespace PriroTec.Conductor.Cli;

/// <summary>
/// Coordinator-owned lane observation: a snapshot of one build job.
/// </summary>
internal sealed record LaneBuildObservation(string JobId, string Status, string Outcome, string Read)
{
    public const string Done = "done";
    public const string Unread = "unread";
    public bool IsFinishedUnread => Status == Done && Read == Unread;
}

/// <summary>
/// Observation of one coordinator handover.
/// </summary>
internal sealed record HandedOverObservation(string DispatchId, string CoordinatorAddress, DateTimeOffset HandedOverAt, string? Record = null, string? Reason = null);
