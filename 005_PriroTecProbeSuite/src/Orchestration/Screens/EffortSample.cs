/*
 * Immutable result record for one request at a given effort and question.
 */
namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>One request's outcome.</summary>
public sealed record EffortSample(
    string Effort,
    string Question,
    int Repeat,
    int? OutputTokens,
    string? StopReason,
    bool HitCeiling,
    string? Reaction,
    string? FallbackTo,
    string? Failure,
    double Seconds)
{
    /// <summary>
    /// These three init-only properties sit outside the constructor, so each stays null unless set
    /// through an object initializer or with-expression.
    /// </summary>
    public int? InputTokens { get; init; }

    public string? LogGap { get; init; }

    public IReadOnlyList<string>? EngineSupported { get; init; }
}
