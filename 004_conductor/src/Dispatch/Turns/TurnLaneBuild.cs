using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The build lane of a cycle turn: the build job's status and, once it is
/// done, its outcome, its finish time and whether a read stamp for the
/// turn's dispatch marks that finish.
/// </summary>
public sealed record TurnLaneBuild(
    string JobId,
    BuildJobStatus? Status = null,
    BuildGateOutcome? Outcome = null,
    DateTimeOffset? FinishedAt = null,
    string? Read = null,
    DateTimeOffset? ReadAt = null,
    string? ReadDetail = null,
    string? Absence = null
)
{
    /// <param name="findRead">
    /// the terminal-mark lookup (<see cref="BuildJobReads.FindForDispatch"/>):
    /// the job's read bead must belong to the turn's dispatch — a read stamped
    /// for another dispatch does not mark this finish.
    /// </param>
    public static TurnLaneBuild Of(
        BuildJobRecord job, string dispatchId,
        Func<string, string, BuildReadLookup> findRead)
    {
        var finished = job.Status == BuildJobStatus.Done;
        var lane = new TurnLaneBuild(
            job.Id,
            job.Status,
            finished ? job.Outcome : null,
            finished ? job.FinishedAt : null);
        if (!finished) return lane;

        BuildReadLookup lookup;
        try { lookup = findRead(job.Id, dispatchId); }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            return lane with
            {
                Read = "unmeasured",
                ReadDetail = ConductorMessages.Text(
                    "turn.lane.build.read#stamp.unreadable", ("error", ex.Message)),
            };
        }

        var stamp = lookup.Stamp;
        // AFTER-mark: a landed stamp read before FinishedAt does not mark the finish.
        if (stamp is not null && stamp.Absence is null
            && (job.FinishedAt is not { } done || stamp.ReadAt >= done))
        {
            return lane with
            {
                Read = "read",
                ReadAt = stamp.ReadAt,
                ReadDetail = ConductorMessages.Text(
                    "turn.lane.build.read#read", ("via", stamp.Via)),
            };
        }
        if (stamp?.Absence is { } absence)
            return lane with { Read = "unmeasured", ReadDetail = absence };
        if (lookup.Unwritten is { } unwritten)
            return lane with { Read = "unmeasured", ReadDetail = unwritten };
        return lane with
        {
            Read = "unread",
            ReadDetail = ConductorMessages.Text("turn.lane.build.read#unread"),
        };
    }
}
