namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Per arm: how often the model behaved the way the declared reaction predicted.
/// </summary>
public sealed record EffortReactionCounts(int Kabul, int FallingBack, int Skipping, int Gozlenmedi,
    string FallbackTo)
{
    /// <summary>
    /// Why the <see cref="Gozlenmedi"/> count is what it is, by reason. Empty unless set.
    /// </summary>
    public IReadOnlyList<EffortReasonCount> UnobservedReasons { get; init; } = [];
}
