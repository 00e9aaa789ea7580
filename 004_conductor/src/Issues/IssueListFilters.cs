namespace PriroTec.Conductor.Issues;

/// <summary>Facet 由 AgentOps <c>/agent-ops/issues/{project}</c>处理的过滤器；null 字段表示使用后端默认值。.</summary>
public sealed record IssueListFilters(
    string? Progress = null,
    string? Acceptance = null,
    bool IncludeArchived = false,
    bool? AwaitingReacceptance = null,
    bool? AwaitingAnalyst = null,
    bool? AwaitingCriterionApproval = null,
    bool? UncoveredCriteria = null,
    bool? AwaitingRejectionFollowUp = null,
    bool? AwaitingAnswer = null,
    bool? UnapprovedCriteria = null);
