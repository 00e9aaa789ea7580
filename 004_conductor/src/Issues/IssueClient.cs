/*
 * Builds AgentOps issue URLs and reads their responses through the shared HttpClient's
 * GetEnvelopeAsync extension. The list methods turn optional filters into a query string, and the
 * page variant adds a limit to it. Single-issue lookups pick a path from an IssueAddress. Every
 * request passes a label string made from the project and the issue locator.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Clients;

namespace PriroTec.Conductor.Issues;

/// <summary>通过 Host 持有的 HttpClient 调用 AgentOps 议题端点的客户端； HttpClient 拥有PAT 租约和 AgentOps 路由.</summary>
public sealed class IssueClient : IIssueClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching. Every request uses
    /// this one shared instance.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public IssueClient(HttpClient http) => _http = http;

    public async Task<IReadOnlyList<IssueSummary>> ListIssuesAsync(
        string project, IssueListFilters? filters = null, CancellationToken cancellationToken = default)
    {
        IssueListResultPage page = await GetListPageAsync(project, BuildListQuery(filters), cancellationToken);
        return page.Items;
    }

    public Task<IssueListResultPage> ListIssuesPageAsync(
        string project, IssueListFilters? filters, int limit, CancellationToken cancellationToken = default)
    {
        string query = BuildListQuery(filters);
        // An empty filter query starts a new query with '?', so it gives "?limit=50". Otherwise
        // the limit is appended with '&', as in "?progress=open&limit=50".
        return GetListPageAsync(project, query + (query.Length > 0 ? "&" : "?") + $"limit={limit}", cancellationToken);
    }

    private Task<IssueListResultPage> GetListPageAsync(string project, string query, CancellationToken cancellationToken) =>
        _http.GetEnvelopeAsync<IssueListResultPage>(
            "agent-ops/issues/" + Uri.EscapeDataString(project) + query, Json,
            "GET issues " + project, cancellationToken);

    public async Task<IssueDetail> GetIssueAsync(
        string project, IssueAddress address, CancellationToken cancellationToken = default)
    {
        // An empty address throws before any request is sent.
        if (address.IsEmpty) throw IssueAddress.Missing(project);
        // The locator is used only in the label. IssueRef wins first, then Source#Number such as
        // "gh#42", then ExternalRef.
        string locator = address.HasIssueRef
            ? address.IssueRef!
            : address.HasIdentity ? $"{address.Source}#{address.Number}" : address.ExternalRef!;
        return await _http.GetEnvelopeAsync<IssueDetail>(
            DetailPath(project, address), Json, "GET issue " + project + " " + locator, cancellationToken);
    }

    public async Task<IReadOnlyList<IssueWork>> ListIssueWorksAsync(
        string project, string issueRef, CancellationToken cancellationToken = default)
    {
        // A blank ref throws. The path uses the trimmed ref, while the label keeps the raw one.
        if (string.IsNullOrWhiteSpace(issueRef)) throw IssueAddress.Missing(project);
        return await _http.GetEnvelopeAsync<IssueWork[]>(
            $"agent-ops/issues/{Uri.EscapeDataString(project)}/ref/{Uri.EscapeDataString(issueRef.Trim())}/works",
            Json, "GET issue works " + project + " " + issueRef, cancellationToken);
    }

    private static string DetailPath(string project, IssueAddress address)
    {
        string basePath = "agent-ops/issues/" + Uri.EscapeDataString(project);
        if (address.HasIssueRef)
        {
            // A ref that contains '/' or '#' cannot stay one path segment. It is sent as the
            // externalRef query instead, so "gh/42" becomes "/issue?externalRef=gh%2F42".
            return address.IssueRef!.IndexOfAny(['/', '#']) >= 0
                ? basePath + "/issue?externalRef=" + Uri.EscapeDataString(address.IssueRef)
                : basePath + "/ref/" + Uri.EscapeDataString(address.IssueRef);
        }
        // Number is an unescaped value; only Source is escaped.
        return address.HasIdentity
            ? $"{basePath}/issue?source={Uri.EscapeDataString(address.Source!)}&number={address.Number}"
            : basePath + "/issue?externalRef=" + Uri.EscapeDataString(address.ExternalRef!);
    }

    private static string BuildListQuery(IssueListFilters? filters)
    {
        // No filters gives "" so that ListIssuesPageAsync chooses '?' for the limit.
        if (filters is null) return "";
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(filters.Progress)) query.Add("progress=" + Uri.EscapeDataString(filters.Progress));
        if (!string.IsNullOrWhiteSpace(filters.Acceptance)) query.Add("acceptance=" + Uri.EscapeDataString(filters.Acceptance));
        if (filters.IncludeArchived) query.Add("includeArchived=true");
        AddFlag(query, "awaitingReacceptance", filters.AwaitingReacceptance);
        AddFlag(query, "awaitingAnalyst", filters.AwaitingAnalyst);
        AddFlag(query, "awaitingCriterionApproval", filters.AwaitingCriterionApproval);
        AddFlag(query, "uncoveredCriteria", filters.UncoveredCriteria);
        AddFlag(query, "awaitingRejectionFollowUp", filters.AwaitingRejectionFollowUp);
        AddFlag(query, "awaitingAnswer", filters.AwaitingAnswer);
        AddFlag(query, "unapprovedCriteria", filters.UnapprovedCriteria);
        return query.Count == 0 ? "" : "?" + string.Join('&', query);
    }

    private static void AddFlag(List<string> query, string name, bool? value)
    {
        // A null flag is left out, which leaves the server default in place. IncludeArchived, by
        // contrast, is only ever sent as true.
        if (value is not null) query.Add(name + "=" + (value == true ? "true" : "false"));
    }
}
