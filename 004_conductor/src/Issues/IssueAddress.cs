/*
 * Describes where an issue lives in three optional forms, reports which are usable, and builds the
 * rejection for an address with none.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Issues;

/// <summary>
/// 议题主机的所有路由/工作读取操作都采用的统一外部定位。
/// IssueRef 是 AgentOps 工作列表/详情接受的逻辑地址（比如 "proj/issue#123"）；Source+Number 是传输层地址；ExternalRef 是规范化后的未拆分源引用（例如 "source:id"）。
/// </summary>
public sealed record IssueAddress(
    string? Source = null,
    int? Number = null,
    string? ExternalRef = null,
    string? IssueRef = null)
{
    public bool HasIssueRef => !string.IsNullOrWhiteSpace(IssueRef);
    /// <summary>
    /// Needs both a non-blank Source and a Number; either alone fails.
    /// </summary>
    public bool HasIdentity => !string.IsNullOrWhiteSpace(Source) && Number is not null;
    /// <summary>
    /// A Number without a Source still counts as empty.
    /// </summary>
    public bool IsEmpty => !HasIssueRef && !HasIdentity && string.IsNullOrWhiteSpace(ExternalRef);

    public static ConductorException Missing(string project) => ConductorException.Rejected(
        "issue.address.required",
        ConductorMessages.Text("host.issue.address.required", ("project", project)));
}
