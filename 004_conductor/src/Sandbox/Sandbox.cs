/*
 * Keeps sandbox job records in a SQLite table where the full record is stored as JSON. The status,
 * caller, key and time fields are copied into separate columns so queries can filter and sort on
 * them. Every write goes through Row, which builds those columns from the record, and every read
 * goes through Deserialize, which drops rows that fail to parse. Creating the store rewrites all
 * queued or running jobs through Interrupt and Update, so it must not be constructed while another
 * instance still has live jobs.
 */
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Sandbox;
using Dapper;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Sandbox;

/// <summary>
/// Live coding-run jobs, one document row per job (the whole row is the record).
/// On startup every queued or running job is closed as interrupted; rows that no
/// longer parse are skipped.
/// </summary>
public sealed partial class SqliteSandboxJobStore : SqliteRepositoryBase, ISandboxJobStore
{
    /// <summary>
    /// Web defaults write camelCase property names, which is why the SQL paths read '$.code' and
    /// '$.startedAt'.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ILogger? logger;

    public SqliteSandboxJobStore(IDbConnectionFactory factory, ILogger<SqliteSandboxJobStore>? logger = null) : base(factory)
    {
        this.logger = logger;
        // Runs against the database during construction, so a database failure here makes
        // construction itself fail.
        InterruptOrphans();
    }

    /// <summary>
    /// Its message key is the same code that ListInterruptedStarted filters on.
    /// </summary>
    public static string InterruptedNote => ConductorMessages.Text("sandbox.job.interrupted");

    public void Insert(SandboxJobRecord record)
    {
        using IDbConnection conn = Open();
        const string sql = """
            INSERT INTO SandboxJobs (Id, Project, CallerKind, CallerAddress, KeyId, Status, Record, QueuedAt, FinishedAt, UpdatedAt)
            VALUES (@Id, @Project, @CallerKind, @CallerAddress, @KeyId, @Status, @Record, @QueuedAt, @FinishedAt, @UpdatedAt);
            """;
        conn.Execute(sql, Row(record));
    }

    public void Update(SandboxJobRecord record)
    {
        using IDbConnection conn = Open();
        // Project, caller and QueuedAt are left unchanged, so only status, body and times follow
        // the record after insert.
        conn.Execute("UPDATE SandboxJobs SET Status=@Status, Record=@Record, FinishedAt=@FinishedAt, UpdatedAt=@UpdatedAt WHERE Id=@Id;", Row(record));
    }

    public SandboxJobRecord? Get(string id)
    {
        using IDbConnection conn = Open();
        string? raw = conn.QuerySingleOrDefault<string>("SELECT Record FROM SandboxJobs WHERE Id=@id;", new { id });
        // Returns null both when no row has this id and when the stored JSON does not parse.
        return raw is null ? null : Deserialize(raw);
    }

    public IReadOnlyList<SandboxJobRecord> ListOpenByKey(string keyId)
    {
        using IDbConnection conn = Open();
        const string sql = """
            SELECT Record FROM SandboxJobs WHERE KeyId=@keyId AND Status IN ('queued','running') ORDER BY QueuedAt;
            """;
        return conn.Query<string>(sql, new { keyId }).Select(Deserialize).OfType<SandboxJobRecord>().ToList();
    }

    // What was cut off mid-flight. Reads the structured code, not the displayed
    // text, so a locale change can't blind it.
    public IReadOnlyList<SandboxJobRecord> ListInterruptedStarted()
    {
        using IDbConnection conn = Open();
        const string sql = """
            SELECT Record FROM SandboxJobs
            WHERE Status='done' AND json_extract(Record, '$.code')=@code AND json_extract(Record, '$.startedAt') IS NOT NULL
            ORDER BY QueuedAt;
            """;
        return conn.Query<string>(sql, new { code = "sandbox.job.interrupted" }).Select(Deserialize).OfType<SandboxJobRecord>().ToList();
    }

    // Done jobs leave the store once their finish time ages out. A job that never
    // reached done is never pruned.
    public int Prune(DateTimeOffset cutoff)
    {
        return InTransaction((conn, tx) =>
        {
            // The finish time is parsed in C# and compared as an instant, not compared as text in
            // SQL. With cutoff seven days ago, a job finished ten days ago is deleted and one
            // finished two days ago is kept.
            List<string> expired = conn.Query<(string Id, string? FinishedAt)>(
                "SELECT Id, FinishedAt FROM SandboxJobs WHERE Status='done' AND FinishedAt IS NOT NULL;", transaction: tx)
                .Where(r => Parse(r.FinishedAt!) < cutoff).Select(r => r.Id).ToList();
            foreach (string id in expired)
            {
                // The Status guard makes the delete skip a row that is no longer done. The
                // returned count still includes that id.
                conn.Execute("DELETE FROM SandboxJobs WHERE Id=@id AND Status='done';", new { id }, tx);
            }
            return expired.Count;
        });
    }

    private void InterruptOrphans()
    {
        List<string> raws;
        using (IDbConnection conn = Open())
        {
            // Rows are read into a list and the connection is closed first, because each Update
            // opens its own connection.
            raws = conn.Query<string>("SELECT Record FROM SandboxJobs WHERE Status IN ('queued','running');").ToList();
        }
        // Rows that fail to parse are skipped and keep their open status, so they come back on
        // every start.
        foreach (SandboxJobRecord? record in raws.Select(Deserialize).OfType<SandboxJobRecord>())
        {
            try
            {
                Update(Interrupt(record, DateTimeOffset.UtcNow));
            }
            catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
            {
                logger?.LogError(ex, "Kesilen sandbox isi {JobId} kapatilamadi; bir sonraki acilista yeniden denenecek.", record.Id);
            }
        }
    }

    private static object Row(SandboxJobRecord r) => new
    {
        r.Id,
        r.Caller.Project,
        CallerKind = Wire(r.Caller.Kind),
        CallerAddress = r.Caller.Address,
        r.Caller.KeyId,
        Status = Wire(r.Status),
        Record = JsonSerializer.Serialize(r, Json),
        QueuedAt = Stamp(r.QueuedAt),
        FinishedAt = r.FinishedAt is { } at ? Stamp(at) : null,
        UpdatedAt = Stamp(DateTimeOffset.UtcNow)
    };

    /// <summary>
    /// The round-trip "o" format keeps the offset and full precision, so Parse returns the same
    /// instant.
    /// </summary>
    private static string Stamp(DateTimeOffset at) => at.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
    private static DateTimeOffset Parse(string value) => DateTimeOffset.Parse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);

    // Columns hold the enum exactly as the record's JSON spells it.
    private static string Wire<T>(T value) where T : struct, Enum => JsonSerializer.Serialize(value, Json).Trim('"');

    // A row that no longer deserializes is skipped rather than failing the read.
    private static SandboxJobRecord? Deserialize(string json)
    {
        // Only JsonException is caught. A stored JSON null also gives null.
        try { return JsonSerializer.Deserialize<SandboxJobRecord>(json, Json); }
        catch (JsonException) { return null; }
    }
}
