namespace PriroTec.Conductor.Issues;

/// <summary>
/// Bir issue kartı üzerindeki çalışma durumu (issue-work).
/// </summary>
public sealed record IssueWork(
    string IssueRef,
    int Ordinal,
    string Stage,
    string Status,
    string? OpenedAt = null,
    string? ClosedAt = null,
    string? ClosedBy = null)
{
    public const string StageIntake = "intake";
    public const string StageAcceptance = "acceptance";
    public const string StatusOpen = "open";

    public bool IsOpen => string.Equals(Status, StatusOpen, StringComparison.Ordinal);
}

/// <summary>
/// Bir issue ile kabul kriterleri ve issue ilişkileri.
/// </summary>
public sealed record IssueDetail(
    IssueSummary Issue,
    IReadOnlyList<IssueCriterion> Criteria,
    IReadOnlyList<IssueLink> Links);
