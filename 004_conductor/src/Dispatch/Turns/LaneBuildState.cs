/*
 * Reads one lane row's build job from the build service. A found job copies its status, queue
 * position, start and finish times and outcome, while a missing job gives a state holding only the
 * id, the source and the BuildMissing code.
 */
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Turns;

// Bir serit satirinin build isi: kimlik, kaynak (tur | hat), durum; okunamazsa nedeni.
public sealed record LaneBuildState(string JobId, string Source, BuildJobStatus? Status = null, int? QueuePosition = null,
    DateTimeOffset? StartedAt = null, DateTimeOffset? FinishedAt = null, BuildGateOutcome? Outcome = null, string? Failure = null)
{
    public static LaneBuildState Read(BuildService builds, string jobId, string source)
    {
        try
        {
            return builds.Get(jobId) is { } job
                ? new(jobId, source, job.Status, job.QueuePosition, job.StartedAt, job.FinishedAt, job.Outcome)
                : new(jobId, source, Failure: TurnEvidenceCodes.BuildMissing);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            // Only expected failures become a described Failure; any other exception propagates.
            return new(jobId, source, Failure: ConductorException.Describe(ex));
        }
    }
}
