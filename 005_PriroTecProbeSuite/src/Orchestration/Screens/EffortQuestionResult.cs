namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// One question's measurements within an effort arm: the requested volume, the measured
/// volume (null when unmeasured), how often the ceiling was hit and how many answers failed.
/// </summary>
public sealed record EffortQuestionResult(
    string Question,
    int Requested,
    EffortVolume? Volume,
    int CeilingHits,
    int Failures)
{
    /// <summary>
    /// Why <see cref="Volume"/> is unmeasured, by reason. Empty unless set.
    /// </summary>
    public IReadOnlyList<EffortReasonCount> FailureReasons { get; init; } = [];
}
