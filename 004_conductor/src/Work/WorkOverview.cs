/*
 * Carries a project's work overview and serves it over HTTP: the handler packs the filter, sort
 * and paging values into a WorkOverviewQuery, awaits the reader, and returns the result as a 200
 * OK.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Pending;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Work;

/// <summary>
/// The trailing parameters default to null or zero, so a caller may build an overview without
/// roster parts, candidates, view counts or attention agents.
/// </summary>
public sealed record WorkOverview(
    string Project,
    string Filter,
    string Sort,
    IReadOnlyList<WorkRow> Rows,
    WorkGroupPage Page,
    string IssuelessAbsence,
    string IssuelessAbsenceCode,
    IReadOnlyDictionary<string, object> IssuelessAbsenceParams,
    IReadOnlyList<WorkAgent> UnboundAgents,
    IReadOnlyList<PendingItem> UnboundPending,
    IReadOnlyList<WorkSourceState> Sources,
    string PendingCoverage,
    IReadOnlyList<PendingSourceState> PendingSources,
    IReadOnlyList<string> RosterWarnings,
    DateTimeOffset ReadAt,
    IReadOnlyList<CodedPart>? RosterWarningParts = null,
    PendingKbCandidateSummary? KbCandidates = null,
    IReadOnlyList<WorkCount>? Views = null,
    IReadOnlyList<WorkAgent>? AttentionAgents = null,
    int AwaitingYouRows = 0) {}

public static class WorkOverviewEndpoints {
    /// <summary>
    /// Sort, offset and limit stay null when the request omits them, and the cancellation token
    /// goes straight to the reader.
    /// </summary>
    public static async Task<IResult> Get(
        string project,
        string filter,
        WorkOverviewReader reader,
        CancellationToken ct,
        string? sort = null,
        int? offset = null,
        int? limit = null
    ) => Results.Ok(await reader.ReadAsync(project, new WorkOverviewQuery(filter, sort, offset, limit), ct));
}
