namespace PriroTec.ProbeSuite.Orchestration.Review;

/// <summary>Dondurulmus review kriteri: bantlar, yanlis alarm tavani ve payda kurali.</summary>
public sealed record ReviewCertification(
    string Unit,
    string Metric,
    double OpenMin,
    double RedBelow,
    int FalseAlarmMax,
    string Text,
    ReviewDenominatorRule Denominator,
    string? CriterionVersion = null);
