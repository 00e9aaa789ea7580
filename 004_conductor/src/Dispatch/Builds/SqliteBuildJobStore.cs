/*
 * Persists build jobs in SQLite, keeping each BuildJobRecord as JSON in the Record column and
 * copying chosen fields into columns that queries filter and sort on. Reads select only Record and
 * deserialize it, and rows whose JSON does not parse are dropped. Writes that must land together
 * run in one InTransaction call from the base class: the job row with its opening request row, a
 * finished job with the finish hook and summary outbox, and retention deletes. Construction closes
 * jobs left queued or running, so creating the store already writes to the database. Accept
 * measurements and per-dispatch read stamps live in their own tables.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Persistence;
using Dapper;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>IBuildJobStore'un SQLite uygulamasi. Kayit JSON (Record) olarak saklanir, diger kolonlar filtre icindir.
/// Baslangicta acik kalan isler kesilmis olarak kapatilir.</summary>
public sealed class SqliteBuildJobStore : SqliteRepositoryBase, IBuildJobStore
{
    /// <summary>
    /// Commit and Trigger are quoted because both are SQLite keywords; the same quoting appears in
    /// every statement that names the Commit column.
    /// </summary>
    private const string InsertSql =
        """
        INSERT INTO BuildJobs
            (Id, Project, App, TaskNumber, PhaseNumber, TreeKind, TreePath, "Commit", Status, Record, QueuedAt, UpdatedAt, DispatchId, MeasurementKey,
             "Trigger", Lane)
        VALUES
            (@Id, @Project, @App, @TaskNumber, @PhaseNumber, @TreeKind, @TreePath, @Commit, @Status, @Record, @QueuedAt, @UpdatedAt, @DispatchId, @MeasurementKey,
             @Trigger, @Lane);
        """;

    /// <summary>
    /// Only Commit, Status, Record, UpdatedAt and MeasurementKey change after insert; TreePath is
    /// written by UpdateProgress, and the address and origin columns stay as inserted.
    /// </summary>
    private const string UpdateSql =
        """
        UPDATE BuildJobs SET "Commit"=@Commit, Status=@Status, Record=@Record, UpdatedAt=@UpdatedAt, MeasurementKey=@MeasurementKey
        WHERE Id=@Id;
        """;

    internal const string FindByPhaseSql =
        """
        SELECT Record FROM BuildJobs
        WHERE TaskNumber=@taskNumber AND PhaseNumber=@phaseNumber
        ORDER BY QueuedAt DESC;
        """;

    /// <summary>
    /// COLLATE NOCASE makes the commit match case-insensitive, so a lookup for "ABC1" also finds a
    /// row stored as "abc1".
    /// </summary>
    internal const string FindByCommitSql =
        """
        SELECT Record FROM BuildJobs
        WHERE TaskNumber=@taskNumber AND PhaseNumber=@phaseNumber AND "Commit"=@commit COLLATE NOCASE
        ORDER BY QueuedAt DESC;
        """;

    internal const string FindByMeasurementSql =
        "SELECT Record FROM BuildJobs WHERE MeasurementKey=@measurementKey ORDER BY QueuedAt DESC;";

    /// <summary>
    /// These literals must equal what Wire writes into Status, or orphaned jobs would not be found
    /// at startup.
    /// </summary>
    internal const string OpenJobsSql = "SELECT Record FROM BuildJobs WHERE Status IN ('queued','running');";

    /// <summary>
    /// Upsert keyed on JobId and DispatchId. The DO UPDATE filter means a stamp without Absence
    /// always overwrites, while a stamp with Absence only replaces an older one that also had
    /// Absence. Example: a read with Absence null, then a later stamp with Absence set, leaves the
    /// first row unchanged.
    /// </summary>
    private const string StampReadSql =
        """
        INSERT INTO BuildJobReads (JobId, DispatchId, ReadAt, Via, Absence)
        VALUES (@jobId, @dispatchId, @readAt, @via, @absence)
        ON CONFLICT (JobId, DispatchId) DO UPDATE SET
            ReadAt = excluded.ReadAt,
            Via = excluded.Via,
            Absence = excluded.Absence
        WHERE excluded.Absence IS NULL OR BuildJobReads.Absence IS NOT NULL;
        """;

    /// <summary>
    /// Shared by record JSON, accept JSON and Wire, so the JSON body and the enum text in filter
    /// columns are produced the same way.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Called inside Update's transaction with the same connection and transaction, so its writes
    /// commit or fail together with the job row.
    /// </summary>
    private readonly IBuildFinishedHook finished;
    private readonly ILogger? logger;

    /// <summary>Kesilen isin notu.</summary>
    public static string InterruptedNote => ConductorMessages.Text("build.note.interrupted");

    public SqliteBuildJobStore(IDbConnectionFactory factory, IBuildFinishedHook finished, ILogger<SqliteBuildJobStore>? logger = null)
        : base(factory)
    {
        this.finished = finished;
        this.logger = logger;
        // Runs after both fields are set because Update calls the hook; the database must
        // therefore be reachable when the store is constructed.
        InterruptOrphans();
    }

    /// <summary>Build satiri + ilk dispatch satiri ayni transaction'da yazilir.</summary>
    public void Insert(BuildJobRecord record)
    {
        InTransaction((conn, tx) =>
        {
            _ = conn.Execute(InsertSql, Row(record), transaction: tx);
            // The request row is flagged as opened, which separates it from requests added later
            // through AddRequest; ListRequests reads only rows with Opened=0.
            _ = BuildJobRequestRows.Insert(conn, record.Id, record.Request, record.QueuedAt, opened: true, tx);
        });
    }

    /// <summary>Kayit, bitis kancasi ve (Build isi ise) ozet kuyrugu ayni transaction'da yazilir.</summary>
    public void Update(BuildJobRecord record)
    {
        InTransaction((conn, tx) =>
        {
            _ = conn.Execute(UpdateSql, Row(record), transaction: tx);
            // Non-final states just rewrite the row; only Done fires the hook and the summary
            // outbox.
            if (record.Status != BuildJobStatus.Done)
            {
                return;
            }
            // One timestamp is passed to both the hook and the outbox entry so they agree.
            var now = DateTimeOffset.UtcNow;
            finished.OnFinished(conn, record, now, tx);
            if (record.Kind == BuildMeasurementKind.Normal)
            {
                BuildSummaryOutbox.Enqueue(conn, record.Id, now, tx);
            }
        });
    }

    /// <summary>Yalniz TreePath/Record/UpdatedAt yazar; satirin durumu degismisse dokunmaz.</summary>
    public bool UpdateProgress(BuildJobRecord record)
    {
        using var conn = Open();
        var row = Row(record);
        // Status in the WHERE acts as a guard: if another write already moved the job to a
        // different status, no row matches and false is returned, so a late progress write cannot
        // overwrite a finished record. An unknown Id also yields false.
        return conn.Execute(
            "UPDATE BuildJobs SET TreePath=@TreePath, Record=@Record, UpdatedAt=@UpdatedAt WHERE Id=@Id AND Status=@Status;",
            row) == 1;
    }

    /// <summary>Bulunmayan id ya da okunamayan JSON icin null.</summary>
    public BuildJobRecord? Get(string id)
    {
        using var conn = Open();
        var json = conn.QuerySingleOrDefault<string?>("SELECT Record FROM BuildJobs WHERE Id=@id;", new { id });
        return json is null ? null : Deserialize(json);
    }

    /// <summary>Faz adresine gore; commit verilirse yalniz o commit'in satirlari.</summary>
    public IReadOnlyList<BuildJobRecord> FindByAddress(int taskNumber, int phaseNumber, string? commit = null)
    {
        using var conn = Open();
        // The commit value is passed in both cases; the phase-only query simply does not reference
        // it.
        var rows = conn.Query<string>(commit is null ? FindByPhaseSql : FindByCommitSql,
            new { taskNumber, phaseNumber, commit });
        // Rows whose JSON fails to parse become null and are filtered out, so the list can be
        // shorter than the rows read.
        return rows.Select(Deserialize).OfType<BuildJobRecord>().ToList();
    }

    /// <summary>Isin kendi DispatchId'si veya talep satirlari uzerinden eslesen isler.</summary>
    public IReadOnlyList<BuildJobRecord> FindByDispatch(string dispatchId)
    {
        if (string.IsNullOrWhiteSpace(dispatchId))
        {
            return [];
        }
        using var conn = Open();
        // The join is limited to this dispatch, so a job matches either when it was created by the
        // dispatch or when the dispatch added a request to it. Sorting uses that request time when
        // present, else the job's queue time.
        var rows = conn.Query<string>(
            """
            SELECT j.Record FROM BuildJobs j
            LEFT JOIN BuildJobRequests r ON r.JobId=j.Id AND r.DispatchId=@dispatchId
            WHERE j.DispatchId=@dispatchId OR r.DispatchId IS NOT NULL
            ORDER BY COALESCE(r.RequestedAt, j.QueuedAt) DESC;
            """, new { dispatchId });
        return rows.Select(Deserialize).OfType<BuildJobRecord>().ToList();
    }

    public IReadOnlyList<BuildJobRecord> FindByMeasurement(string measurementKey)
    {
        if (string.IsNullOrWhiteSpace(measurementKey))
        {
            return [];
        }
        using var conn = Open();
        var rows = conn.Query<string>(FindByMeasurementSql, new { measurementKey });
        return rows.Select(Deserialize).OfType<BuildJobRecord>().ToList();
    }

    public void AddRequest(string jobId, BuildRequest request, DateTimeOffset at)
    {
        if (string.IsNullOrWhiteSpace(jobId))
        {
            return;
        }
        InTransaction((conn, tx) =>
        {
            // A summary is queued only when Insert reports a new row and the request carries a
            // dispatch id; otherwise nothing else is written.
            var inserted = BuildJobRequestRows.Insert(conn, jobId, request, at, opened: false, tx);
            if (inserted && !string.IsNullOrWhiteSpace(request.DispatchId))
            {
                BuildSummaryOutbox.Enqueue(conn, jobId, at, tx);
            }
        });
    }

    public IReadOnlyList<BuildJobRequestRow> ListRequestRows(string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId))
        {
            return [];
        }
        using var conn = Open();
        return BuildJobRequestRows.List(conn, jobId);
    }

    public IReadOnlyList<BuildLaneTreeRequest> ListLatestByLaneTree()
    {
        using var conn = Open();
        return BuildJobRequestRows.LatestByLaneTree(conn);
    }

    public void InsertAccept(BuildAcceptRecord record)
    {
        using var conn = Open();
        // CreatedAt comes from the record's At value in round-trip format, and ReadAccepts orders
        // on it.
        _ = conn.Execute(
            """
            INSERT INTO BuildAcceptMeasurements (Id, Project, TaskNumber, PhaseNumber, Record, CreatedAt)
            VALUES (@Id, @Project, @TaskNumber, @PhaseNumber, @Record, @CreatedAt);
            """,
            new
            {
                record.Id,
                record.Project,
                record.TaskNumber,
                record.PhaseNumber,
                Record = JsonSerializer.Serialize(record, Json),
                CreatedAt = record.At.ToString("o", CultureInfo.InvariantCulture),
            });
    }

    public void DeleteAccept(string id)
    {
        using var conn = Open();
        _ = conn.Execute("DELETE FROM BuildAcceptMeasurements WHERE Id=@id;", new { id });
    }

    /// <summary>
    /// ReadAccepts is lazy, so FirstOrDefault stops after the first record that parses and
    /// disposing the enumerator closes the connection.
    /// </summary>
    public BuildAcceptRecord? FindLatestAccept(int taskNumber, int phaseNumber) =>
        ReadAccepts(taskNumber, phaseNumber).FirstOrDefault();

    public IReadOnlyList<BuildAcceptRecord> ListAccepts(int taskNumber, int phaseNumber) =>
        ReadAccepts(taskNumber, phaseNumber).ToList();

    /// <summary>
    /// An iterator: the connection opens when enumeration starts and stays open until enumeration
    /// ends or is disposed.
    /// </summary>
    private IEnumerable<BuildAcceptRecord> ReadAccepts(int taskNumber, int phaseNumber)
    {
        using var conn = Open();
        var rows = conn.Query<string>(
            """
            SELECT Record FROM BuildAcceptMeasurements
            WHERE TaskNumber=@taskNumber AND PhaseNumber=@phaseNumber
            ORDER BY CreatedAt DESC;
            """,
            new { taskNumber, phaseNumber });
        foreach (var json in rows)
        {
            // The record is assigned inside try and yielded outside it because C# does not allow
            // yield return in a try block that has a catch clause.
            BuildAcceptRecord? record = null;
            try
            {
                record = JsonSerializer.Deserialize<BuildAcceptRecord>(json, Json);
            }
            catch (JsonException)
            {
                // A malformed accept row is skipped instead of ending the sequence.
                continue;
            }
            if (record is not null)
            {
                yield return record;
            }
        }
    }

    public BuildJobPage List(BuildJobFilter filter, int offset, int limit)
    {
        // Count and page share the same arguments; total counts every matching row regardless of
        // offset and limit, while items may shrink further if JSON fails to parse.
        var args = BuildJobListQuery.Args(filter, offset, limit);
        using var conn = Open();
        var total = conn.ExecuteScalar<int>(BuildJobListQuery.CountSql(filter), args);
        var json = conn.Query<string>(BuildJobListQuery.PageSql(filter), args);
        var items = json.Select(Deserialize).OfType<BuildJobRecord>().ToList();
        return new BuildJobPage(items, total);
    }

    public IReadOnlyList<BuildJobRequester> ListRequests(string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId)) return [];
        using var conn = Open();
        // Opened=0 leaves out the job's opening request, and rows without a dispatch id are
        // skipped. Ties on RequestedAt are ordered by DispatchId. SQLite returns integers as long,
        // so nullable numbers are narrowed to int here.
        return conn.Query<(string DispatchId, string RequestedAt, long? TaskNumber, long? PhaseNumber)>(
                """
                SELECT DispatchId, RequestedAt, TaskNumber, PhaseNumber FROM BuildJobRequests
                WHERE JobId=@jobId AND DispatchId IS NOT NULL AND Opened=0 ORDER BY RequestedAt, DispatchId;
                """, new { jobId })
            .Select(r => new BuildJobRequester(
                r.DispatchId,
                DateTimeOffset.Parse(r.RequestedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                r.TaskNumber is { } t ? (int)t : null,
                r.PhaseNumber is { } p ? (int)p : null))
            .ToList();
    }

    public IReadOnlyList<BuildJobShare> ListShares(BuildJobFilter filter)
    {
        using var conn = Open();
        // The shares query is not paged, so offset and limit are passed as zero just to reuse the
        // filter arguments.
        return conn.Query<(string Group, long Active, long Running)>(BuildJobListQuery.SharesSql(filter), BuildJobListQuery.Args(filter, 0, 0))
            .Select(r => new BuildJobShare(r.Group, (int)r.Active, (int)r.Running))
            .ToList();
    }

    /// <summary>Acilista queued/running kalan isleri kesilmis olarak kapatir; beklenen bir hatada satir acik kalir ve loglanir.</summary>
    private void InterruptOrphans()
    {
        List<BuildJobRecord> orphans;
        // This connection is closed before any update because each Update opens its own connection
        // through InTransaction.
        using (var conn = Open())
        {
            orphans = conn.Query<string>(OpenJobsSql)
                .Select(Deserialize)
                .OfType<BuildJobRecord>()
                .ToList();
        }
        foreach (var record in orphans)
        {
            // Each orphan is closed on its own, so a failure on one does not undo the others. Only
            // failures ExpectedFailures accepts are logged and skipped; any other exception
            // escapes the constructor.
            try
            {
                Update(Interrupt(record, DateTimeOffset.UtcNow));
            }
            catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
            {
                logger?.LogError(ex, "Kesilen build isi {JobId} kapatilamadi (kayit + ozet kuyrugu geri alindi); satir acik kaldi, bir sonraki acilista yeniden denenecek.", record.Id);
            }
        }
    }

    /// <summary>Kesilen isi Done + Error + Condition + <see cref="InterruptedNote"/> olarak isaretler. FinishedAt son ilerleme
    /// zamanidir; ilerleme yoksa baslangic, o da yoksa kuyruga girme zamani.</summary>
    public static BuildJobRecord Interrupt(BuildJobRecord record, DateTimeOffset at)
    {
        // FinishedAt is the latest progress write; if Progress is null or empty (Max over nullable
        // values returns null), StartedAt is used, then QueuedAt. Example: progress written at
        // 10:02 and 10:05 gives FinishedAt 10:05.
        var last = record.Progress?.Max(p => (DateTimeOffset?)p.LastWrittenAt) ?? record.StartedAt ?? record.QueuedAt;
        // Setting Status to Done makes Update run the hook, and the outbox too for Normal jobs;
        // the restart time goes into ServiceRestartedAt, not FinishedAt.
        return record with
        {
            Status = BuildJobStatus.Done,
            FinishedAt = last,
            ServiceRestartedAt = at,
            Outcome = BuildGateOutcome.Error,
            Class = BuildMeasurementClass.Condition,
            Note = InterruptedNote,
            QueuePosition = null,
        };
    }

    /// <summary>
    /// Detection compares Note with the current text of InterruptedNote, so a record is recognized
    /// only while that message text matches what was written.
    /// </summary>
    public static bool WasInterrupted(BuildJobRecord record) =>
        record is { Status: BuildJobStatus.Done, Class: BuildMeasurementClass.Condition } && record.Note == InterruptedNote;

    /// <summary>
    /// Row parameters shared by insert, update and progress writes. QueuePosition and WaitCommand
    /// are cleared before serializing, and UpdatedAt is always the current UTC time rather than a
    /// record field.
    /// </summary>
    private static object Row(BuildJobRecord r) => new
    {
        r.Id,
        r.Request.Project,
        r.Request.App,
        r.Request.TaskNumber,
        r.Request.PhaseNumber,
        TreeKind = Wire(r.Request.TreeKind),
        r.TreePath,
        r.Commit,
        Status = Wire(r.Status),
        Record = JsonSerializer.Serialize(r with { QueuePosition = null, WaitCommand = null }, Json),
        QueuedAt = BuildJobListQuery.Stamp(r.QueuedAt),
        UpdatedAt = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
        r.Request.DispatchId,
        MeasurementKey = r.Identity?.Key,
        Trigger = r.Request.Origin?.Trigger,
        Lane = r.Request.Origin?.Lane,
    };

    /// <summary>
    /// Serializes the enum with the shared options and trims surrounding quotes, so the column
    /// holds the bare token the JSON record uses.
    /// </summary>
    internal static string Wire<T>(T value) where T : struct, Enum => JsonSerializer.Serialize(value, Json).Trim('"');

    /// <summary>
    /// Only JsonException is caught and mapped to null; other exceptions reach the caller.
    /// </summary>
    private static BuildJobRecord? Deserialize(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<BuildJobRecord>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Okundu isareti. Var olan satir yalniz yeni Absence bossa ya da eskisi doluysa guncellenir.</summary>
    public void StampRead(string jobId, string dispatchId, DateTimeOffset at, string via, string? absence = null)
    {
        // Blank job or dispatch ids write nothing.
        if (string.IsNullOrWhiteSpace(jobId) || string.IsNullOrWhiteSpace(dispatchId))
        {
            return;
        }
        using var conn = Open();
        _ = conn.Execute(
            StampReadSql,
            new
            {
                jobId,
                dispatchId,
                readAt = at.ToString("o", CultureInfo.InvariantCulture),
                via,
                // Bos/bosluk → null.
                absence = string.IsNullOrWhiteSpace(absence) ? null : absence,
            });
    }

    public BuildJobRead? FindRead(string jobId, string dispatchId)
    {
        if (string.IsNullOrWhiteSpace(jobId) || string.IsNullOrWhiteSpace(dispatchId))
        {
            return null;
        }
        using var conn = Open();
        // Dapper maps the selected columns onto ReadRow by name.
        var row = conn.QuerySingleOrDefault<ReadRow>(
            "SELECT ReadAt, Via, Absence FROM BuildJobReads WHERE JobId=@jobId AND DispatchId=@dispatchId;",
            new { jobId, dispatchId });
        // ReadAt was written in round-trip format, and RoundtripKind keeps its offset when parsed
        // back.
        return row is null ? null : new BuildJobRead(
            jobId, dispatchId,
            DateTimeOffset.Parse(row.ReadAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            row.Via, row.Absence);
    }

    /// <summary>Son hareketi cutoff'tan eski olan ve acik isi bulunmayan faz gruplarini tek transaction'da siler.</summary>
    public BuildRetentionReport Prune(DateTimeOffset cutoff)
    {
        return InTransaction((conn, tx) =>
        {
            // Gathers every activity time per task and phase: job queue times, request times and
            // accept times. Example: a job queued on day 1 with a request on day 10 counts as last
            // active on day 10.
            var rows = conn.Query<(long TaskNumber, long PhaseNumber, string QueuedAt)>(
                """
                SELECT TaskNumber, PhaseNumber, QueuedAt FROM BuildJobs
                UNION ALL
                SELECT j.TaskNumber, j.PhaseNumber, r.RequestedAt FROM BuildJobRequests r JOIN BuildJobs j ON j.Id = r.JobId
                UNION ALL
                SELECT TaskNumber, PhaseNumber, CreatedAt FROM BuildAcceptMeasurements;
                """, transaction: tx);
            // Each group keeps its newest timestamp; ParseStamp throws on text that does not
            // parse.
            var groups = rows.GroupBy(a => (a.TaskNumber, a.PhaseNumber))
                .ToDictionary(g => g.Key, g => g.Max(a => ParseStamp(a.QueuedAt)));

            // Addresses with a queued or running job, or with a job referenced by a TurnLedger
            // entry that is not yet closed, are never deleted.
            var openAddresses = conn.Query<(long TaskNumber, long PhaseNumber)>(
                """
                SELECT TaskNumber, PhaseNumber FROM BuildJobs WHERE Status IN ('queued','running')
                UNION
                SELECT j.TaskNumber, j.PhaseNumber FROM TurnLedger t JOIN BuildJobs j ON j.Id = t.BuildJobId
                WHERE t.ClosedAt IS NULL;
                """, transaction: tx).ToHashSet();
            // Comparison is strict, so a group last active exactly at cutoff is kept.
            var deletable = groups.Where(g => g.Value < cutoff).Select(g => g.Key).ToList();

            var inactiveGroups = 0;
            var kept = 0;
            var requests = 0;
            var builds = 0;
            var acceptGroups = 0;
            foreach (var address in deletable)
            {
                if (openAddresses.Contains(address))
                {
                    // Kept counts groups old enough to delete but protected by open work.
                    kept++;
                    continue;
                }
                var param = new { task = address.TaskNumber, phase = address.PhaseNumber };
                // Dependent rows are deleted before BuildJobs because their subqueries find job
                // ids in BuildJobs; deleting the jobs first would leave these rows unmatched.
                requests += conn.Execute(
                    "DELETE FROM BuildJobRequests WHERE JobId IN (SELECT Id FROM BuildJobs WHERE TaskNumber=@task AND PhaseNumber=@phase);",
                    param, tx);
                _ = conn.Execute(
                    "DELETE FROM BuildSummaryOutbox WHERE JobId IN (SELECT Id FROM BuildJobs WHERE TaskNumber=@task AND PhaseNumber=@phase);",
                    param, tx);
                _ = conn.Execute(
                    "DELETE FROM BuildJobReads WHERE JobId IN (SELECT Id FROM BuildJobs WHERE TaskNumber=@task AND PhaseNumber=@phase);",
                    param, tx);
                builds += conn.Execute("DELETE FROM BuildJobs WHERE TaskNumber=@task AND PhaseNumber=@phase;", param, tx);
                // Accept measurements are removed by address, and the count adds the number of
                // deleted rows.
                acceptGroups += conn.Execute(
                    "DELETE FROM BuildAcceptMeasurements WHERE TaskNumber=@task AND PhaseNumber=@phase;", param, tx);
                inactiveGroups++;
            }
            return new BuildRetentionReport(inactiveGroups, builds, requests, acceptGroups, kept);
        });
    }

    private static DateTimeOffset ParseStamp(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Row shape for FindRead; ReadAt and Via default to empty strings.
    /// </summary>
    private sealed class ReadRow
    {
        public string ReadAt { get; init; } = "";
        public string Via { get; init; } = "";
        public string? Absence { get; init; }
    }

}
