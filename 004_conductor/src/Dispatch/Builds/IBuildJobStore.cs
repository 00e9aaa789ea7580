/*
 * Persistence contract for build jobs and their requests, reads and accept measurements: insert,
 * update and progress updates of records, lookups by id, address, dispatch or measurement key,
 * paged and filtered listing, read stamps per job and dispatch, and pruning before a cutoff.
 */
namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Build islerinin kalici deposu (BuildJobs, BuildJobRequests, BuildJobReads, BuildAcceptMeasurements).</summary>
public interface IBuildJobStore
{
    void Insert(BuildJobRecord record);
    void Update(BuildJobRecord record);
    bool UpdateProgress(BuildJobRecord record);
    BuildJobRecord? Get(string id);
    /// <summary>
    /// The commit filter is optional and defaults to null.
    /// </summary>
    IReadOnlyList<BuildJobRecord> FindByAddress(int taskNumber, int phaseNumber, string? commit = null);
    IReadOnlyList<BuildJobRecord> FindByDispatch(string dispatchId);
    IReadOnlyList<BuildJobRecord> FindByMeasurement(string measurementKey);
    void AddRequest(string jobId, BuildRequest request, DateTimeOffset at);
    IReadOnlyList<BuildJobRequestRow> ListRequestRows(string jobId);
    IReadOnlyList<BuildLaneTreeRequest> ListLatestByLaneTree();
    void InsertAccept(BuildAcceptRecord record);
    void DeleteAccept(string id);
    IReadOnlyList<BuildAcceptRecord> ListAccepts(int taskNumber, int phaseNumber);
    /// <summary>
    /// Paging is by offset and limit over the filtered set.
    /// </summary>
    BuildJobPage List(BuildJobFilter filter, int offset, int limit);
    IReadOnlyList<BuildJobRequester> ListRequests(string jobId);
    IReadOnlyList<BuildJobShare> ListShares(BuildJobFilter filter);
    /// <summary>
    /// Absence is an optional text stored with the read stamp.
    /// </summary>
    void StampRead(string jobId, string dispatchId, DateTimeOffset at, string via, string? absence = null);
    BuildJobRead? FindRead(string jobId, string dispatchId);
    BuildRetentionReport Prune(DateTimeOffset cutoff);
}
