using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// What was decided about one phase dispatch's worktree area, plus the recorded choice (<see cref="Recorded"/>) and
/// the choice still to be asked (<see cref="Pending"/>).
/// </summary>
public sealed record PhaseAreaDecision(
    PhaseAreaResolution Resolution,
    PhaseAreaChoice? Recorded,
    PendingAreaChoice? Pending,
    string? ChoiceOrigin = null)
{
    /// <summary>
    /// <c>true</c> when the resolution comes from a choice, that is when <see cref="ChoiceOrigin"/> is set.
    /// </summary>
    public bool FromChoice => ChoiceOrigin is not null;

    /// <summary>
    /// The resolution a dispatch executes, with the call attached. A resolution from a choice that is unmeasured or
    /// rejected is refused with an error; a rejected one carries its candidates (<see cref="CandidateExtensions"/>).
    /// </summary>
    public PhaseAreaResolution Usable(string taskRef, int phaseNumber, string intent)
    {
        var resolution = Resolution.WithCall(taskRef, phaseNumber, intent);
        if (!FromChoice) return resolution;

        var origin = Recorded is not null && ChoiceOrigin == "recorded"
            ? ConductorMessages.Text(
                "worktree.area.choice.usable#part.recorded",
                ("area", Recorded.AreaKey), ("dispatchId", Recorded.DispatchId))
            : ConductorMessages.Text("worktree.area.choice.usable#part.given");
        if (resolution.Unmeasured)
        {
            throw ConductorException.Instrument(
                "turn.phase.area.unmeasured",
                ConductorMessages.Text(
                    "worktree.area.choice.unmeasured",
                    ("prefix", origin), ("failure", resolution.Failure!)));
        }

        if (resolution.Rejected)
        {
            throw new ConductorException(resolution.Code,
                ConductorErrorKind.ExecutionFailed,
                ConductorMessages.Text(
                    "worktree.area.choice.rejected",
                    ("prefix", origin), ("failure", resolution.Failure!))
                + (ChoiceOrigin == "recorded"
                    ? ConductorMessages.Text(
                        "worktree.area.choice.rejected#part.remove",
                        ("project", Recorded!.Project), ("task", Recorded.TaskNumber),
                        ("phase", Recorded.PhaseNumber))
                    : "")) { Extensions = CandidateExtensions(resolution) };
        }

        return resolution;
    }

    /// <summary>
    /// The candidate list an error carries for a client to relay, one <c>{Area, Label, About}</c> per candidate under
    /// the <c>candidates</c> key, beside the <c>Resolution.Call</c> under <c>call</c>. <c>null</c> when the candidate
    /// list is empty.
    /// </summary>
    public static IReadOnlyDictionary<string, object>? CandidateExtensions(PhaseAreaResolution resolution)
        => resolution.Candidates.Count == 0 ? null : new Dictionary<string, object>
        {
            ["candidates"] = resolution.Candidates
                .Select(c => new { c.Area, c.Label, c.About })
                .ToArray(),
            ["call"] = resolution.Call,
        };
}
