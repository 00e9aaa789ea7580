namespace PriroTec.Conductor.Dispatch.Profiles;


/// <summary>One routing rule for human/JSON rule-management output.</summary>
public sealed record ExecutionProfileRuleView(
    int Id,
    int Order,
    string Intent,
    string WorkType,
    string Scope,
    string Stack,
    string Profile,
    int Specificity,
    DateTimeOffset UpdatedAt);
