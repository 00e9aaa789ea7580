/*
 * Stores probe register cells in a SQLite table keyed by model, axis, topology and reasoning.
 * Writes are upserts, so at most one row exists per key. Archiving stamps a time and a reason
 * instead of deleting, reads skip archived rows, and a later upsert of the same key clears the
 * stamp and brings the row back. Coded score and detail texts are split into a code column plus
 * JSON columns for their parameters and parts, and rebuilt on read.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Probes;

/// <summary>Dapper-backed <see cref="IProbeRegisterStore"/> over <c>ProbeRegister</c>. Arsivlenen satir
/// silinmez, <c>ArchivedAt</c> ile gizlenir; ayni anahtara yeni yazim satiri yeniden etkinlestirir.</summary>
public sealed class SqliteProbeRegisterStore(IDbConnectionFactory factory) : SqliteRepositoryBase(factory), IProbeRegisterStore
{
    /// <summary>
    /// Web defaults: camelCase property names on write and case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Shared by the insert and both selects. The selects map columns to Row by name, but the
    /// insert's VALUES list must follow this same order.
    /// </summary>
    private const string Columns =
        "ModelKey, Axis, Topology, Reasoning, ResultClass, ScoreText, EvidenceRef, KorNoktaKatkisi, Source, " +
        "DiskConfigHash, UpdatedAt, SetCount, SourceRunSets, Detail, ScoreCode, ScoreParams, ScoreParts, " +
        "DetailCode, DetailParams, DetailParts";

    /// <summary>
    /// ON CONFLICT on the four key columns needs a unique index or constraint on them. The update
    /// path rewrites every non-key column and nulls both archive columns, which un-archives the
    /// row.
    /// </summary>
    private const string UpsertSql = $"""
        INSERT INTO ProbeRegister ({Columns}, ArchivedAt, ArchiveReason)
        VALUES (@ModelKey, @Axis, @Topology, @Reasoning, @ResultClass, @ScoreText, @EvidenceRef, @KorNoktaKatkisi,
                @Source, @DiskConfigHash, @UpdatedAt, @SetCount, @SourceRunSets, @Detail, @ScoreCode, @ScoreParams,
                @ScoreParts, @DetailCode, @DetailParams, @DetailParts, NULL, NULL)
        ON CONFLICT(ModelKey, Axis, Topology, Reasoning) DO UPDATE SET
            ResultClass=@ResultClass, ScoreText=@ScoreText, EvidenceRef=@EvidenceRef, KorNoktaKatkisi=@KorNoktaKatkisi,
            Source=@Source, DiskConfigHash=@DiskConfigHash, UpdatedAt=@UpdatedAt, SetCount=@SetCount,
            SourceRunSets=@SourceRunSets, Detail=@Detail, ScoreCode=@ScoreCode, ScoreParams=@ScoreParams,
            ScoreParts=@ScoreParts, DetailCode=@DetailCode, DetailParams=@DetailParams, DetailParts=@DetailParts,
            ArchivedAt=NULL, ArchiveReason=NULL;
        """;

    public void Upsert(ProbeRegisterCell c)
    {
        using var conn = Open();
        // UpdatedAt is stored as UTC round-trip ("O") text; a missing Score or DetailCoded leaves
        // its code, params and parts columns null.
        conn.Execute(UpsertSql, new
        {
            c.ModelKey, c.Axis, c.Topology, c.Reasoning, c.ResultClass, c.ScoreText, c.EvidenceRef, c.KorNoktaKatkisi,
            c.Source, c.DiskConfigHash, UpdatedAt = c.UpdatedAt.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
            c.SetCount, c.SourceRunSets, c.Detail,
            ScoreCode = c.Score?.Code, ScoreParams = ToJson(c.Score?.Params), ScoreParts = ToJson(c.ScoreParts),
            DetailCode = c.DetailCoded?.Code, DetailParams = ToJson(c.DetailCoded?.Params), DetailParts = ToJson(c.DetailParts),
        });
    }

    public IReadOnlyList<ProbeRegisterCell> ListAll()
    {
        using var conn = Open();
        // Ordered by the full key, so the output order is stable across calls.
        return conn.Query<Row>($"SELECT {Columns} FROM ProbeRegister WHERE ArchivedAt IS NULL ORDER BY ModelKey, Axis, Topology, Reasoning;")
            .Select(ToCell).ToList();
    }

    public IReadOnlyList<ProbeRegisterCell> ByModel(string modelKey)
    {
        using var conn = Open();
        return conn.Query<Row>(
                $"SELECT {Columns} FROM ProbeRegister WHERE ModelKey = @modelKey AND ArchivedAt IS NULL ORDER BY Axis, Topology, Reasoning;",
                new { modelKey })
            .Select(ToCell).ToList();
    }

    /// <summary>
    /// Only a live row is stamped, so archiving an already archived or unknown key returns false.
    /// The archive time comes from the clock, not from the caller.
    /// </summary>
    public bool Archive(string modelKey, string axis, string topology, string reasoning, string reason)
    {
        using var conn = Open();
        return conn.Execute("""
            UPDATE ProbeRegister SET ArchivedAt = @at, ArchiveReason = @reason
            WHERE ModelKey = @modelKey AND Axis = @axis AND Topology = @topology AND Reasoning = @reasoning AND ArchivedAt IS NULL;
            """, new { modelKey, axis, topology, reasoning, reason, at = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture) }) > 0;
    }

    /// <summary>
    /// Null stays null in the database rather than becoming the JSON literal null.
    /// </summary>
    private static string? ToJson(object? value) => value is null ? null : JsonSerializer.Serialize(value, Json);

    /// <summary>
    /// Null, empty or whitespace-only columns read back as default, which is null here.
    /// </summary>
    private static T? FromJson<T>(string? json) => string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, Json);

    /// <summary>
    /// A cell gets a coded Score only when ScoreCode is set; missing params become an empty
    /// dictionary, and the text comes from ScoreText. Parameter values typed as object come back as
    /// JsonElement, not as their written types. Detail follows the same rule.
    /// </summary>
    private static ProbeRegisterCell ToCell(Row r) =>
        new ProbeRegisterCell(r.ModelKey, r.Axis, r.Topology, r.Reasoning, r.ResultClass, r.ScoreText, r.EvidenceRef,
            r.KorNoktaKatkisi, r.Source, r.DiskConfigHash,
            DateTimeOffset.Parse(r.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            r.SetCount, r.SourceRunSets, r.Detail)
        {
            Score = r.ScoreCode is null ? null : new CodedText(r.ScoreCode, FromJson<Dictionary<string, object>>(r.ScoreParams) ?? [], r.ScoreText),
            ScoreParts = FromJson<List<CodedPart>>(r.ScoreParts),
            DetailCoded = r.DetailCode is null ? null : new CodedText(r.DetailCode, FromJson<Dictionary<string, object>>(r.DetailParams) ?? [], r.Detail),
            DetailParts = FromJson<List<CodedPart>>(r.DetailParts),
        };

    /// <summary>
    /// Dapper target for one table row; UpdatedAt stays text until ToCell parses it.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// Key columns default to empty strings instead of null.
        /// </summary>
        public string ModelKey { get; set; } = "";
        public string Axis { get; set; } = "";
        public string Topology { get; set; } = "";
        public string Reasoning { get; set; } = "";
        public string ResultClass { get; set; }
        public string ScoreText { get; set; }
        public string EvidenceRef { get; set; }
        public string? KorNoktaKatkisi { get; set; }
        public string Source { get; set; } = "";
        public string? DiskConfigHash { get; set; }
        public string UpdatedAt { get; set; } = "";
        public int? SetCount { get; set; }
        public string? SourceRunSets { get; set; }
        public string? Detail { get; set; }
        public string? ScoreCode { get; set; }
        public string? ScoreParams { get; set; }
        public string? ScoreParts { get; set; }
        public string? DetailCode { get; set; }
        public string? DetailParams { get; set; }
        public string? DetailParts { get; set; }
    }
}
