using PriroTec.Conductor;
using PriroTec.Conductor.BoundMode;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Evidence;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Workspace;
using System.Text.Json;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// A <c>dispatch_turn</c> area value, resolved: either an accepted area, an unmeasured
/// declaration, or a refusal carrying a code and a failure message.
/// </summary>
public sealed record PhaseAreaResolution(PhaseArea? Area, string? Code, string? Failure)
{
    /// <summary>Is this a refusal — no area, and a code other than the unmeasured one?</summary>
    public bool Rejected => Area is null && Code is not null && Code is not "turn.phase.area.unmeasured";
    /// <summary>Was the area declared without having been measured?</summary>
    public bool Unmeasured => Code is "turn.phase.area.unmeasured";
    /// <summary>Candidate projects offered with a refusal — empty when there are none.</summary>
    public IReadOnlyList<PhaseAreaCandidate> Candidates { get; init; } = [];
    /// <summary>
    /// The refusal's fixed core, shown ahead of whatever <see cref="Call"/> adds.
    /// </summary>
    public string? Head { get; init; }
    /// <summary>The configured permanent fix a refusal hands over.</summary>
    public string? PermanentFix { get; init; }
    /// <summary>The resolved retry call — set only by <see cref="WithCall"/>.</summary>
    public string? Call { get; init; }
    /// <summary>The refusal as a coded failure.</summary>
    public CodedError? FailureCoded { get; init; }
    public bool Stepless { get; init; }

    /// <summary>Reject a value and list the candidate projects to retry with.</summary>
    public static PhaseAreaResolution RejectWithCandidates(string code, string head,
        IReadOnlyList<PhaseAreaCandidate> candidates, string permanentFix)
        => new(null, code, Render(head, candidates, null, permanentFix)) { Candidates = candidates, Head = head, PermanentFix = permanentFix };

    /// <summary>Add the resolved retry call to the refusal.</summary>
    public PhaseAreaResolution WithCall(string taskRef, int phaseNumber, string intent)
    {
        if (Head is null || Candidates.Count == 0)
        {
            return this;
        }

        var call = $"dispatch_turn(task_ref=\"{taskRef}\", phase_number={phaseNumber}, intent=\"{intent}\", area=\"{ConductorMessages.Text("turn.phase.area#part.call.placeholder")}\")";
        return this with { Call = call, Failure = Render(Head, Candidates, call, PermanentFix) };
    }

    /// <summary>The fixed refusal core, then its call (when it has one) and fix.</summary>
    private static string Render(string head, IReadOnlyList<PhaseAreaCandidate> candidates, string? call, string? permanentFix)
    {
        List<string> lines = [head];
        if (candidates.Count == 0)
        {
            lines.Add(ConductorMessages.Text("turn.phase.area#part.candidates.none"));
        }
        else
        {
            lines.Add(ConductorMessages.Text("turn.phase.area#part.candidates"));
            lines.AddRange(candidates.Select(c => c.Line()));
        }

        if (call is not null)
        {
            lines.Add(ConductorMessages.Text("turn.phase.area#part.call", ("call", call)));
        }

        lines.Add(ConductorMessages.Text("turn.phase.area#part.fix", ("fix", permanentFix)));
        return string.Join('\n', lines);
    }

    /// <summary>Accept this one area.</summary>
    public static PhaseAreaResolution Resolved(PhaseArea area) => new(area, null, null);
    /// <summary>Reject with a code and failure message.</summary>
    public static PhaseAreaResolution Reject(string code, string failure) => new(null, code, failure);
    /// <summary>Accept with no area: the declaration was not measured.</summary>
    public static PhaseAreaResolution NotMeasured(string failure) => new(null, "turn.phase.area.unmeasured", failure);
}
