/*
 * Immutable record of one build's inputs: identity, task and phase numbers, tree kind and
 * repository path are required, and everything else defaults to null, false or Normal.
 */
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Builds;

public sealed record BuildRequest(
    string Project, string App, string Scope, string Role, int TaskNumber, int PhaseNumber,
    BuildTreeKind TreeKind, string RepoPath, string? LaneTreePath = null,
    string? Commit = null, string? TaskRef = null, BuildAcceptLink? Accept = null,
    string? ChangeBase = null, string? ChangeHead = null, string? DispatchId = null,
    string? DispatchAbsence = null, bool Rerun = false, BuildRequestOrigin? Origin = null,
    PhaseArea? Area = null, string? DispatchAbsenceCode = null,
    IReadOnlyDictionary<string, object>? DispatchAbsenceParams = null,
    BuildMeasurementKind Kind = BuildMeasurementKind.Normal,
    BuildProbe? Probe = null,
    BuildOldCode? OldCode = null)
{
    /// <summary>
    /// Copies the record with all three absence fields taken from one CodedText; a null argument
    /// clears all three, so text, code and params are set together.
    /// </summary>
    public BuildRequest WithDispatchAbsence(CodedText? absence) =>
        this with { DispatchAbsence = absence?.Text, DispatchAbsenceCode = absence?.Code, DispatchAbsenceParams = absence?.Params };
}
