namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Measurement quality of an effort arm.
/// </summary>
public static class EffortArmStatus
{
    public const string Temiz = "temiz";
    public const string Uyari = "uyari";
    public const string Sansurlu = "sansurlu";

    /// <summary>
    /// <see cref="Uyari"/> when the model fell back or skipped; <see cref="Sansurlu"/> when
    /// something went unobserved or a question is unmeasured, failed or hit the ceiling;
    /// otherwise <see cref="Temiz"/>.
    /// </summary>
    public static string Of(
        EffortReactionCounts reactions,
        IReadOnlyList<EffortQuestionResult> questions) =>
        reactions.FallingBack > 0 || reactions.Skipping > 0 ? Uyari
        : reactions.Gozlenmedi > 0 || questions.Any(q =>
            q.Volume is null || q.Failures > 0 || q.CeilingHits > 0) ? Sansurlu
        : Temiz;
}
