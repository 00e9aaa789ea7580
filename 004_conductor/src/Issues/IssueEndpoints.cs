/*
 * Serves read-only issue requests by checking the project, turning query values into a filter or
 * an address, and calling the issue client through UpstreamOperation.RunAsync with an error code
 * for each operation. The list handler wraps its results in a page, and both single-issue handlers
 * pass through ReadIssue, which also rejects an empty address.
 */
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Errors;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Issues;

/// <summary>
/// Issue okuma uçları. Salt okur. Proje boşsa <c>issue.project.required</c> ile reddedilir.
/// </summary>
public static class IssueEndpoints
{
    public static async Task<IResult> GetIssues(
        string project,
        string? progress,
        string? acceptance,
        bool? includeArchived,
        bool? awaitingReacceptance,
        bool? awaitingAnalyst,
        bool? awaitingCriterionApproval,
        bool? uncoveredCriteria,
        bool? awaitingRejectionFollowUp,
        IIssueClient client,
        CancellationToken ct)
    {
        RequireProject(project);
        // Only includeArchived gets a default (null becomes false); the other flags stay null, so
        // the client sees them as unset.
        var filters = new IssueListFilters(
            progress,
            acceptance,
            includeArchived ?? false,
            awaitingReacceptance,
            awaitingAnalyst,
            awaitingCriterionApproval,
            uncoveredCriteria,
            awaitingRejectionFollowUp);
        var items = await UpstreamOperation.RunAsync(
            "issue.list.failed",
            () => client.ListIssuesAsync(project, filters, ct));
        // The count is just the size of the returned list, so 5 items give a count of 5.
        return Results.Ok(new IssueListPage(items, items.Count));
    }

    public static Task<IResult> GetIssueByRef(
        string project,
        string issueRef,
        IIssueClient client,
        CancellationToken ct)
        => ReadIssue(project, new IssueAddress(Source: null, Number: null, ExternalRef: null, IssueRef: issueRef), client, ct);

    public static Task<IResult> GetIssue(
        string project,
        string? issueRef,
        string? source,
        int? number,
        string? externalRef,
        IIssueClient client,
        CancellationToken ct)
        => ReadIssue(project, new IssueAddress(source, number, externalRef, issueRef), client, ct);

    private static async Task<IResult> ReadIssue(
        string project,
        IssueAddress address,
        IIssueClient client,
        CancellationToken ct)
    {
        // The project is checked before the address, so an empty project is reported first.
        RequireProject(project);
        if (address.IsEmpty)
        {
            throw IssueAddress.Missing(project);
        }
        var detail = await UpstreamOperation.RunAsync(
            "issue.read.failed",
            () => client.GetIssueAsync(project, address, ct));
        return Results.Ok(detail);
    }

    private static void RequireProject(string project)
    {
        // Whitespace counts as missing too, so a project of " " is rejected.
        if (string.IsNullOrWhiteSpace(project))
        {
            throw ConductorException.Rejected(
                "issue.project.required",
                "Issue okumasi proje-zorunludur.",
                null,
                null);
        }
    }
}
