/*
 * Immutable record holding one question's token cap, request counts, elapsed seconds and judgment.
 */
namespace PriroTec.ProbeSuite.Orchestration.Screens;


public sealed record EffortAcceptance(
    string Question,
    int MaxTokens,
    int RequestsPerArm,
    int Requests,
    double Seconds,
    EffortAcceptanceJudgment Judgment);
