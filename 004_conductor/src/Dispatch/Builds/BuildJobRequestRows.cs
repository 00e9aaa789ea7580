/*
 * Stores and reads build enqueue requests in the BuildJobRequests table through Dapper. Insert
 * flattens a BuildRequest and its optional origin into one row. It writes the timestamp as a
 * round-trip "o" string and the absence parameters as JSON. List turns one job's rows back into
 * BuildJobRequestRow records, and LatestByLaneTree picks the newest request for each lane tree
 * path across all jobs. The private Row class carries the SQLite-typed columns from the query to
 * the record.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>One enqueue intent as stored in BuildJobRequests.</summary>
public sealed record BuildJobRequestRow(
    string? DispatchId,
    DateTimeOffset RequestedAt,
    int? TaskNumber,
    int? PhaseNumber,
    bool Opened,
    BuildRequestOrigin? Origin,
    string? AcceptStage)
{
    /// <summary>
    /// True only when both numbers are present and equal; a row with TaskNumber 3 and no
    /// PhaseNumber answers false for IsFrom(3, 1).
    /// </summary>
    public bool IsFrom(int taskNumber, int phaseNumber) => TaskNumber == taskNumber && PhaseNumber == phaseNumber;
}

/// <summary>Request rows kept per build job.</summary>
internal static class BuildJobRequestRows
{
    /// <summary>
    /// INSERT OR IGNORE makes SQLite skip, rather than fail on, a row that conflicts with a table
    /// constraint, so the table stays unchanged and the caller sees only a false return.
    /// </summary>
    private const string InsertSql = """
        INSERT OR IGNORE INTO BuildJobRequests
            (JobId, DispatchId, RequestedAt, TaskNumber, PhaseNumber, Opened, "Trigger", Lane, LaneTreePath, TurnName,
             CoordinatorAddress, CoordinatorSessionId, Caller, CoordinatorAbsence, AcceptStage, CoordinatorAbsenceCode,
             CoordinatorAbsenceParams)
        VALUES
            (@JobId, @DispatchId, @RequestedAt, @TaskNumber, @PhaseNumber, @Opened, @Trigger, @Lane, @LaneTreePath, @TurnName,
             @CoordinatorAddress, @CoordinatorSessionId, @Caller, @CoordinatorAbsence, @AcceptStage, @CoordinatorAbsenceCode,
             @CoordinatorAbsenceParams);
        """;

    /// <summary>
    /// Returns true only when exactly one row was written; false means the insert was ignored. A
    /// blank DispatchId is stored as NULL and Opened as 1 or 0. Every origin column stays NULL when
    /// the request has no origin. Pass tx when the write must join an open transaction.
    /// </summary>
    public static bool Insert(IDbConnection conn, string jobId, BuildRequest request, DateTimeOffset at, bool opened,
        IDbTransaction? tx = null)
    {
        var origin = request.Origin;
        return conn.Execute(InsertSql, new
        {
            JobId = jobId,
            DispatchId = string.IsNullOrWhiteSpace(request.DispatchId) ? null : request.DispatchId,
            RequestedAt = at.ToString("o", CultureInfo.InvariantCulture),
            TaskNumber = request.TaskNumber,
            PhaseNumber = request.PhaseNumber,
            Opened = opened ? 1 : 0,
            Trigger = origin?.Trigger,
            Lane = origin?.Lane,
            LaneTreePath = origin?.LaneTreePath,
            TurnName = origin?.TurnName,
            CoordinatorAddress = origin?.CoordinatorAddress,
            CoordinatorSessionId = origin?.CoordinatorSessionId,
            Caller = origin?.Caller,
            CoordinatorAbsence = origin?.CoordinatorAbsence,
            AcceptStage = request.Accept?.Stage,
            CoordinatorAbsenceCode = origin?.CoordinatorAbsenceCode,
            CoordinatorAbsenceParams = origin?.CoordinatorAbsenceParams is null
                ? null
                : JsonSerializer.Serialize(origin.CoordinatorAbsenceParams),
        }, transaction: tx) == 1;
    }

    /// <summary>
    /// Reads a job's requests oldest first by the stored timestamp text, with Id ordering rows
    /// whose text is equal. Integers come back as long and are narrowed to int, and Opened is true
    /// for any nonzero value. The origin is rebuilt only when Trigger is set, so an origin saved
    /// with a null Trigger reads back as null. Absence parameters deserialize into a dictionary
    /// whose values are JsonElement instances, not their original types.
    /// </summary>
    public static IReadOnlyList<BuildJobRequestRow> List(IDbConnection conn, string jobId) =>
        conn.Query<Row>("""
            SELECT DispatchId, RequestedAt, TaskNumber, PhaseNumber, Opened, "Trigger", Lane, LaneTreePath, TurnName,
                   CoordinatorAddress, CoordinatorSessionId, Caller, CoordinatorAbsence, AcceptStage,
                   CoordinatorAbsenceCode, CoordinatorAbsenceParams
            FROM BuildJobRequests WHERE JobId=@jobId ORDER BY RequestedAt, Id;
            """, new { jobId }).Select(r => new BuildJobRequestRow(
            r.DispatchId, DateTimeOffset.Parse(r.RequestedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            r.TaskNumber is { } task ? (int)task : null, r.PhaseNumber is { } phase ? (int)phase : null,
            r.Opened != 0,
            r.Trigger is null ? null : new BuildRequestOrigin(r.Trigger, r.Lane, r.LaneTreePath, r.TurnName,
                r.CoordinatorAddress, r.CoordinatorSessionId, r.Caller, r.CoordinatorAbsence, r.CoordinatorAbsenceCode,
                string.IsNullOrWhiteSpace(r.CoordinatorAbsenceParams) ? null : JsonSerializer.Deserialize<Dictionary<string, object>>(r.CoordinatorAbsenceParams)),
            r.AcceptStage)).ToList();

    /// <summary>Latest request per lane tree, excluding probe and old-code triggers.</summary>
    public static IReadOnlyList<BuildLaneTreeRequest> LatestByLaneTree(IDbConnection conn) =>
        conn.Query<(string Path, string JobId, string RequestedAt, long? TaskNumber, long? PhaseNumber)>(
            """
            SELECT LaneTreePath, JobId, MAX(RequestedAt), TaskNumber, PhaseNumber FROM BuildJobRequests
            WHERE LaneTreePath IS NOT NULL AND LaneTreePath <> ''
              AND ("Trigger" IS NULL OR "Trigger" NOT IN (@probe, @oldCode))
            GROUP BY LaneTreePath;
            """, new { probe = "lane-probe", oldCode = "lane-old-code" })
            .Select(r => new BuildLaneTreeRequest(r.Path, r.JobId, DateTimeOffset.Parse(r.RequestedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                r.TaskNumber is { } task ? (int)task : null, r.PhaseNumber is { } phase ? (int)phase : null))
            .ToList();

    /// <summary>
    /// Dapper fills these properties by column name; the numeric columns are long because SQLite
    /// returns integers as 64-bit values.
    /// </summary>
    private sealed class Row
    {
        public string? DispatchId { get; init; }
        public string RequestedAt { get; init; } = "";
        public long? TaskNumber { get; init; }
        public long? PhaseNumber { get; init; }
        public long Opened { get; init; }
        public string? Trigger { get; init; }
        public string? Lane { get; init; }
        public string? LaneTreePath { get; init; }
        public string? TurnName { get; init; }
        public string? CoordinatorAddress { get; init; }
        public string? CoordinatorSessionId { get; init; }
        public string? Caller { get; init; }
        public string? CoordinatorAbsence { get; init; }
        public string? AcceptStage { get; init; }
        public string? CoordinatorAbsenceCode { get; init; }
        public string? CoordinatorAbsenceParams { get; init; }
    }
}

/// <summary>
/// The newest request for one lane tree as returned by LatestByLaneTree, with the owning job and
/// optional task and phase numbers.
/// </summary>
public sealed record BuildLaneTreeRequest(
    string LaneTreePath,
    string JobId,
    DateTimeOffset RequestedAt,
    int? TaskNumber = null,
    int? PhaseNumber = null)
{
    /// <summary>
    /// Same rule as BuildJobRequestRow.IsFrom: a missing task or phase number never matches.
    /// </summary>
    public bool IsFrom(int taskNumber, int phaseNumber) => TaskNumber == taskNumber && PhaseNumber == phaseNumber;
}
