namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// One <c>(effort, reaction)</c> arm's measurements, with one entry per question in
/// <see cref="Questions"/>.
/// </summary>
public sealed record EffortArm(
    string Effort,
    string Reaction,
    EffortReactionCounts Reactions,
    IReadOnlyList<EffortQuestionResult> Questions,
    string Status)
{
    public int CeilingHits => Questions.Sum(q => q.CeilingHits);
    public int Failures => Questions.Sum(q => q.Failures);
}
