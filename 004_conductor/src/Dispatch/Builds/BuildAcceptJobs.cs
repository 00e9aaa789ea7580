namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// The jobs behind the three legs of one acceptance, or why a leg has none.
/// </summary>
public sealed record BuildAcceptJobs(
    BuildJobRecord? Producer, BuildJobRecord? Baseline, BuildJobRecord? Result,
    string? ProducerAbsence = null, string? BaselineAbsence = null, string? ResultAbsence = null,
    BuildAcceptIntervening? Intervening = null);
