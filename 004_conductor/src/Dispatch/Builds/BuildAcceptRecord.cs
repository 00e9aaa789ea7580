namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// A build acceptance for one slice of work: `(project, task, phase)`.
/// The three legs of one acceptance (producer, baseline, result) share a slice.
/// </summary>
public sealed record BuildAcceptRecord(
    string Id,
    string Project,
    int TaskNumber,
    int PhaseNumber,
    string? TaskRef,
    DateTimeOffset At,
    BuildAcceptLeg Producer,
    BuildAcceptLeg Baseline,
    BuildAcceptLeg Result,
    /// <summary>
    /// What came between the project versions the acceptance was run on, when known.
    /// </summary>
    BuildAcceptIntervening? Intervening = null,
    /// <summary>
    /// The prior acceptance of this slice, when this one is a re-run.
    /// </summary>
    string? RerunOf = null,
    /// <summary>
    /// The change that reached this acceptance is a working-tree intent rather than a commit.
    /// </summary>
    bool Intent = false);
