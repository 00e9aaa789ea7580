/*
 * One review case: its name, defect flag, raw class and graded outcome.
 */
namespace PriroTec.ProbeSuite.Orchestration.Review;

public sealed record ReviewCaseRollup(
    string Name,
    bool Defective,
    string RawClass,
    ReviewCaseOutcome Outcome,
    string? UngradableReason = null);
