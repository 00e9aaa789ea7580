using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>
/// Outcome of the local model residency + quiescence preflight: either the target model
/// is ready, or the failure that kept it from being so, together with what was unloaded
/// and any warnings raised along the way.
/// </summary>
/// <param name="Failure">Why the target model is not loaded idle — null when it is.</param>
/// <param name="Unloaded">Models this call itself unloaded — so a caller that later
/// fails can say what it disturbed.</param>
/// <param name="UnloadWarnings">Messages raised while making room — surfaced
/// verbatim.</param>
public sealed record LocalModelPrepareOutcome(
    ConductorError? Failure,
    IReadOnlyList<string> Unloaded,
    IReadOnlyList<string> UnloadWarnings)
{
    /// <summary>True when no failure was recorded — the turn may proceed.</summary>
    public bool Ready => Failure is null;

    public static LocalModelPrepareOutcome Rejected(
        ConductorError failure,
        IReadOnlyList<string>? unloaded = null,
        IReadOnlyList<string>? warnings = null) =>
        new(failure, unloaded ?? [], warnings ?? []);
}
