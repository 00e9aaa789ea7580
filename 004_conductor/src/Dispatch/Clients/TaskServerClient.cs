/*
 * Builds relative paths for a task server's read endpoints and passes each to the GetEnvelopeAsync
 * extension on the injected HttpClient, with one shared serializer options instance and a short
 * label naming the request. Every method is a single awaited GET, and the class holds no state
 * beyond the client and options. Phase lookups come in integer and string task-reference
 * overloads. ListTasksAsync builds an optional query string, and the extension's paging loop calls
 * it with openOnly set and offset equal to the count read so far.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>
/// TaskServerClient: GET agent-ops/tasks/{n}/phases/{m}, tasks (filter+paginate+search),
/// phases, questions, timeline — same `{ok,data}` envelope as the gate endpoints.
/// Fields not in the wire shape are left null, never fabricated (the Clients rule).
/// </summary>
public sealed class TaskServerClient : ITaskServerClient
{
    /// <summary>
    /// Web defaults match camelCase JSON properties case-insensitively; being static, the options
    /// are built once for all instances.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient httpClient;

    public TaskServerClient(HttpClient http) { httpClient = http; }

    public async Task<PhaseDetail> GetPhaseAsync(int taskNumber, int phaseNumber,
        CancellationToken cancellationToken = default)
    {
        // The label carries both numbers, e.g. "GET phase 12/3" for task 12, phase 3.
        return await httpClient.GetEnvelopeAsync<PhaseDetail>(
            $"agent-ops/tasks/{taskNumber}/phases/{phaseNumber}", Json,
            $"GET phase {taskNumber}/{phaseNumber}", cancellationToken);
    }

    public async Task<TaskListPage> ListTasksAsync(
        string? status = null, string? project = null, string? app = null, int? limit = null, int? offset = null,
        string? sortBy = null, string? sortOrder = null, string? q = null, bool openOnly = false,
        CancellationToken cancellationToken = default)
    {
        // Parameters are added in this fixed order, and blank strings are skipped.
        var queryParams = new List<string>();
        if (!string.IsNullOrWhiteSpace(status)) queryParams.Add("status=" + Uri.EscapeDataString(status));
        if (!string.IsNullOrWhiteSpace(project)) queryParams.Add("project=" + Uri.EscapeDataString(project));
        if (!string.IsNullOrWhiteSpace(app)) queryParams.Add("app=" + Uri.EscapeDataString(app));
        // A null, zero or negative limit or offset adds nothing, so a first page at offset 0 sends
        // no offset parameter.
        if (limit is > 0) queryParams.Add($"limit={limit}");
        if (offset is > 0) queryParams.Add($"offset={offset}");
        if (!string.IsNullOrWhiteSpace(sortBy)) queryParams.Add("sortBy=" + Uri.EscapeDataString(sortBy));
        if (!string.IsNullOrWhiteSpace(sortOrder)) queryParams.Add("sortOrder=" + Uri.EscapeDataString(sortOrder));
        if (!string.IsNullOrWhiteSpace(q)) queryParams.Add("q=" + Uri.EscapeDataString(q));
        if (openOnly) queryParams.Add("openOnly=true");

        // Example: status "in progress", limit 50 and openOnly give
        // "?status=in%20progress&limit=50&openOnly=true"; with no parameters the bare path is
        // used.
        var query = queryParams.Count > 0 ? "?" + string.Join('&', queryParams) : "";
        return await httpClient.GetEnvelopeAsync<TaskListPage>("agent-ops/tasks" + query, Json, "GET tasks", cancellationToken);
    }

    public async Task<IReadOnlyList<PhaseSummary>> ListPhasesAsync(int taskNumber,
        CancellationToken cancellationToken = default)
    {
        // Arrays implement IReadOnlyList, so the result is returned as it is.
        return await httpClient.GetEnvelopeAsync<PhaseSummary[]>(
            $"agent-ops/tasks/{taskNumber}/phases", Json, $"GET phases {taskNumber}", cancellationToken);
    }

    public async Task<PhaseDetail> GetPhaseAsync(string taskRef, int phaseNumber,
        CancellationToken cancellationToken = default)
    {
        // Escaping keeps a reference such as "A/7" as one segment, "A%2F7", rather than adding a
        // path level.
        return await httpClient.GetEnvelopeAsync<PhaseDetail>(
            $"agent-ops/tasks/{Uri.EscapeDataString(taskRef)}/phases/{phaseNumber}", Json,
            $"GET phase {taskRef}/{phaseNumber}", cancellationToken);
    }

    public async Task<IReadOnlyList<PhaseSummary>> ListPhasesAsync(string taskRef,
        CancellationToken cancellationToken = default)
    {
        return await httpClient.GetEnvelopeAsync<PhaseSummary[]>(
            "agent-ops/tasks/" + Uri.EscapeDataString(taskRef) + "/phases", Json, "GET phases " + taskRef, cancellationToken);
    }

    public async Task<PhaseQuestionList> ListPhaseQuestionsAsync(int taskNumber, int phaseNumber,
        CancellationToken cancellationToken = default)
    {
        return await httpClient.GetEnvelopeAsync<PhaseQuestionList>(
            $"agent-ops/tasks/{taskNumber}/phases/{phaseNumber}/questions", Json,
            $"GET phase questions {taskNumber}/{phaseNumber}", cancellationToken);
    }

    public async Task<TaskTimeline> GetTaskTimelineAsync(int taskNumber,
        CancellationToken cancellationToken = default)
    {
        return await httpClient.GetEnvelopeAsync<TaskTimeline>(
            $"agent-ops/tasks/{taskNumber}/timeline", Json, $"GET timeline {taskNumber}", cancellationToken);
    }
}
