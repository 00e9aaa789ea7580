/*
 * Persists one row per probe step repeat in a SQLite table and reads rows back by set label or run
 * id. Records are flattened into a private row type for Dapper. ImportedAt is stored as round-trip
 * UTC text and ReasonParts as JSON, and both are turned back into their typed forms on read. Each
 * public method opens and disposes its own connection.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Persistence;
using Dapper;
using System.Data;
using System.Globalization;
using System.Text.Json;

namespace PriroTec.Conductor.Probes;

/// <summary>Per-step SQLite store for the host-read Probe sets (review/path/dispatch). A Session runs a small, host-bound set; promoting the probe axes out of `summary JSON` makes history queryable per axis.</summary>
public sealed class SqliteProbeRunStepStore : SqliteRepositoryBase, IProbeRunStepStore
{
    /// <summary>
    /// The conflict target (set, axis, step, repeat) makes re-importing the same step repeat
    /// overwrite its row instead of adding a second one. RunId is overwritten as well, so the row
    /// points at the latest import. SQLite needs a unique index on these four columns for this
    /// clause to work.
    /// </summary>
    private const string UpsertSql =
        """
        INSERT INTO ProbeRunSteps (
            SetLabel, Axis, StepId, Repeat, RunId, Expected, Got, Outcome, Reason, Seconds,
            EvidencePath, ImportedAt, ReasonParts)
        VALUES (
            @SetLabel, @Axis, @StepId, @Repeat, @RunId, @Expected, @Got, @Outcome, @Reason, @Seconds,
            @EvidencePath, @ImportedAt, @ReasonParts)
        ON CONFLICT(SetLabel, Axis, StepId, Repeat) DO UPDATE SET
            RunId=@RunId, Expected=@Expected, Got=@Got, Outcome=@Outcome, Reason=@Reason,
            Seconds=@Seconds, EvidencePath=@EvidencePath, ImportedAt=@ImportedAt, ReasonParts=@ReasonParts;
        """;

    /// <summary>
    /// Dapper maps by column name, so these names must match the StepRow property names; their
    /// order does not matter.
    /// </summary>
    private const string Columns =
        "SetLabel, Axis, StepId, Repeat, RunId, Expected, Got, Outcome, Reason, Seconds, EvidencePath, ImportedAt, ReasonParts";

    /// <summary>
    /// Sorting by axis, then step, then repeat gives callers a stable order without sorting again.
    /// </summary>
    private const string SelectBySetSql =
        $"SELECT {Columns} FROM ProbeRunSteps WHERE SetLabel = @SetLabel\nORDER BY Axis, StepId, Repeat;";

    private const string SelectByRunSql =
        $"SELECT {Columns} FROM ProbeRunSteps WHERE RunId = @RunId\nORDER BY Axis, StepId, Repeat;";

    public SqliteProbeRunStepStore(IDbConnectionFactory factory) : base(factory) { }

    public int Upsert(IReadOnlyList<ProbeRunStepRecord> steps)
    {
        // An empty batch returns 0 without opening a connection.
        if (steps.Count == 0) return 0;
        using var db = Open();
        // Given a list, Dapper runs the statement once per row and returns the total affected
        // count.
        return db.Execute(UpsertSql, steps.Select(ToRow).ToList());
    }

    public IReadOnlyList<ProbeRunStepRecord> BySet(string setLabel)
    {
        using var db = Open();
        return db.Query<StepRow>(SelectBySetSql, new { SetLabel = setLabel }).Select(ToRecord).ToList();
    }

    public IReadOnlyList<ProbeRunStepRecord> ByRun(string runId)
    {
        using var db = Open();
        return db.Query<StepRow>(SelectByRunSql, new { RunId = runId }).Select(ToRecord).ToList();
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; using the same options for
    /// writing and reading keeps ReasonParts round-tripping.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// ImportedAt is converted to UTC before "O" formatting, so 14:00 at +02:00 is stored as
    /// 12:00:00.0000000Z.
    /// </summary>
    private static StepRow ToRow(ProbeRunStepRecord s) => new()
    {
        SetLabel = s.SetLabel,
        Axis = s.Axis,
        StepId = s.StepId,
        Repeat = s.Repeat,
        RunId = s.RunId,
        Expected = s.Expected,
        Got = s.Got,
        Outcome = s.Outcome,
        Reason = s.Reason,
        Seconds = s.Seconds,
        EvidencePath = s.EvidencePath,
        ImportedAt = s.ImportedAt.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
        ReasonParts = s.ReasonParts is null ? null : JsonSerializer.Serialize(s.ReasonParts, Json),
    };

    /// <summary>
    /// RoundtripKind reads the Z suffix back as offset zero, so the original offset is not
    /// restored. A null, empty or blank ReasonParts column comes back as null.
    /// </summary>
    private static ProbeRunStepRecord ToRecord(StepRow r) => new(r.SetLabel, r.Axis, r.StepId, r.Repeat, r.RunId,
        r.Expected, r.Got, r.Outcome, r.Reason, r.Seconds, r.EvidencePath,
        DateTimeOffset.Parse(r.ImportedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind))
    {
        ReasonParts = string.IsNullOrWhiteSpace(r.ReasonParts)
            ? null
            : JsonSerializer.Deserialize<List<CodedPart>>(r.ReasonParts, Json),
    };

    /// <summary>Column names map to PascalCase via Dapper's default (no snake-case convention here).</summary>
    private sealed class StepRow
    {
        public string SetLabel { get; init; } = "";
        public string Axis { get; init; } = "";
        public string StepId { get; init; } = "";
        /// <summary>
        /// Repeat is part of the upsert key, so each repeat of a step keeps its own row.
        /// </summary>
        public int Repeat { get; init; }
        public string RunId { get; init; } = "";
        public string? Expected { get; init; }
        public string? Got { get; init; }
        public string? Outcome { get; init; }
        public string? Reason { get; init; }
        public double? Seconds { get; init; }
        public string? EvidencePath { get; init; }
        /// <summary>
        /// Kept as text because the column holds the ISO string built in ToRow; an empty value
        /// would fail to parse in ToRecord.
        /// </summary>
        public string ImportedAt { get; init; } = "";
        public string? ReasonParts { get; init; }
    }
}
