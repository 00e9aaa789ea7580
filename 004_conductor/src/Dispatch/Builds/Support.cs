namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// What the turn hands the agent while it waits on a build: the wait state, why, and optionally
/// the command to run and the shell to run it in.
/// </summary>
public sealed record BuildWaitCommand(string State, string Reason, string? Command = null, string? Shell = null);

/// <summary>The lane-facing status projection of one project build.</summary>
/// <param name="Id">The lane-visible handle of the build.</param>
/// <param name="Status">The build's current status.</param>
/// <param name="Outcome">Passed/Failed/Inconclusive once the gate has decided.</param>
/// <param name="Class">The declared measurement class.</param>
/// <param name="QueuePosition">Queue position while queued.</param>
/// <param name="SupersededBy">The claim id that superseded this build, if any.</param>
public sealed record LaneBuildStatusView(string Id, BuildJobStatus Status, BuildGateOutcome? Outcome,
    BuildMeasurementClass? Class, int? QueuePosition, string? SupersededBy)
{
    /// <summary>Project a build record onto what the lane sees.</summary>
    public static LaneBuildStatusView From(BuildJobRecord job)
        => new(job.Id, job.Status, job.Outcome, job.Class, job.QueuePosition, job.SupersededBy);
}
