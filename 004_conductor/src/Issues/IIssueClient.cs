/*
 * Contract for reading a project's issues. It offers a full list with optional filters, a page
 * capped by a limit, a single issue by address, and the works linked to an issue reference. Every
 * call is asynchronous and cancellable.
 */
namespace PriroTec.Conductor.Issues;

public interface IIssueClient
{
    Task<IReadOnlyList<IssueSummary>> ListIssuesAsync(
        string project,
        IssueListFilters? filters = null,
        CancellationToken cancellationToken = default);

    Task<IssueListResultPage> ListIssuesPageAsync(
        string project,
        IssueListFilters filters,
        int limit,
        CancellationToken cancellationToken = default);

    Task<IssueDetail> GetIssueAsync(
        string project,
        IssueAddress address,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<IssueWork>> ListIssueWorksAsync(
        string project,
        string issueRef,
        CancellationToken cancellationToken = default);
}
