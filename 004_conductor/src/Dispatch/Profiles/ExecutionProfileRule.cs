namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>
/// One turn profile policy rule. Storage form is <c>__any__</c> on an axis;
/// the API form is <c>*</c>, and a wildcard can never be persisted (the store
/// normalizes at the write boundary). Matching and specificity work on the
/// storage form, so no wildcard branch lives in this domain model.
/// </summary>
public sealed record ExecutionProfileRule(
    int Id,
    int Order,
    RuleAxis Intent,
    RuleAxis WorkType,
    RuleAxis Scope,
    RuleAxis Stack,
    string Profile,
    DateTimeOffset UpdatedAt)
{
    /// <summary>Number of axes that constrain the tuple.</summary>
    public int Specificity =>
        (Intent.IsWildcard ? 0 : 1) + (WorkType.IsWildcard ? 0 : 1) + (Scope.IsWildcard ? 0 : 1) + (Stack.IsWildcard ? 0 : 1);

    public bool Matches(string intent, string workType, string scope, string stack) =>
        Intent.Matches(intent) && WorkType.Matches(workType) && Scope.Matches(scope) && Stack.Matches(stack);

    /// <summary>True when some concrete tuple matches both rules.</summary>
    public bool Overlaps(ExecutionProfileRule other) =>
        Intent.Overlaps(other.Intent) && WorkType.Overlaps(other.WorkType) && Scope.Overlaps(other.Scope)
        && Stack.Overlaps(other.Stack);

    /// <summary>
    /// <c>describe</c> shape. Axes render in API form (<c>*</c> for any) so an
    /// agent reading the table sees the same vocabulary it sends on the wire.
    /// </summary>
    public string Describe() => Messages.ConductorMessages.Text(
        "turn.profile.policy.describe",
        ("id", Id),
        ("order", Order),
        ("intent", Intent.Serialize()),
        ("workType", WorkType.Serialize()),
        ("scope", Scope.Serialize()),
        ("stack", Stack.Serialize()),
        ("profile", Profile));
}

/// <summary>
/// The single operator touchpoint for one phase's profile. Present means every
/// turn of this phase dispatches with <see cref="Profile"/>; absent means the
/// policy table runs. The row exists only once an operator pins the phase, and
/// <c>clear</c> deletes it rather than planting a no-op default-shaped row.
/// </summary>
public sealed record PhaseProfileOverride(
    string Project,
    int TaskNumber,
    int PhaseNumber,
    string Profile,
    DateTimeOffset UpdatedAt);
