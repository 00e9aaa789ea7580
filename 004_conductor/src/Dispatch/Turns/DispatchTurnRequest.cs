namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The one request shape through which a turn is told to run and a dispatch is opened.
/// </summary>
/// <param name="TaskNumber">The task being worked.</param>
/// <param name="PhaseNumber">The phase whose turn is being opened.</param>
/// <param name="Intent">The turn's intent; not validated here.</param>
/// <param name="Delta">What changed since the last turn, when the task is not new.</param>
/// <param name="Environment">The operating environment, when given.</param>
/// <param name="ReturnAddress">Where the subprocess instance's dispatch-log callback goes,
/// when given.</param>
/// <param name="Refresh">Whether the context-substitution substrate is refreshed first;
/// defaults to on.</param>
/// <param name="DisjointTopology">When two areas are judged to share a topology, whether the
/// gate comes back open (disjoint).</param>
/// <param name="Area">The involved area, when the caller already knows it.</param>
/// <param name="ResolvesPhase">Phase number a new decision resolves, when applicable.</param>
/// <param name="ExcludeSkills">Skill sub-area keys this turn is told not to load.</param>
/// <param name="SkillExclusionMeasurement">Measurement switch for the skill exclusion; off
/// by default.</param>
/// <param name="TakeOverReason">When an agent other than the area's owner carries this
/// dispatch, the reason the owner's pin gets transferred rather than refused.</param>
public sealed record DispatchTurnRequest(
    int TaskNumber,
    int PhaseNumber,
    string Intent,
    IReadOnlyList<string>? Delta = null,
    string? Environment = null,
    string? ReturnAddress = null,
    bool Refresh = true,
    bool DisjointTopology = false,
    string? Area = null,
    int? ResolvesPhase = null,
    IReadOnlyList<string>? ExcludeSkills = null,
    bool SkillExclusionMeasurement = false,
    string? TakeOverReason = null);
