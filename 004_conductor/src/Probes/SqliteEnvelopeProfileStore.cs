/*
 * Stores envelope profiles in the ProbeEnvelopeProfiles table, one row per pair of model key and
 * arm. Each public method opens its own connection, runs a single Dapper statement and disposes
 * the connection before it returns. Reads land in the private ProfileRow shape and become records
 * through ToRecord. Upsert flattens the record inline, storing UpdatedAt as UTC round-trip text
 * and NoteParams as JSON. Format and Parse, and the two JSON calls, must stay symmetric so that
 * rows read back as they were written.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using PriroTec.Conductor.Persistence;
using PriroTec.TextCatalog;
using Dapper;

namespace PriroTec.Conductor.Probes;

/// <summary>Dapper-backed <see cref="IEnvelopeProfileStore"/> over <c>ProbeEnvelopeProfiles</c>.</summary>
public sealed class SqliteEnvelopeProfileStore : SqliteRepositoryBase, IEnvelopeProfileStore
{
    /// <summary>
    /// Web defaults use camelCase names when writing and case-insensitive names when reading. The
    /// same options both serialize and deserialize NoteParams, so changing them affects rows that
    /// are already stored.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Dapper maps columns to ProfileRow properties by name, so every name here must match a
    /// property.
    /// </summary>
    private const string Columns =
        "ModelKey, Arm, ContextLength, DeclaredContext, MaxOutput, Source, " +
        "MeasuredByRunId, EvidenceRef, Note, UpdatedAt, NoteCode, NoteParams";

    /// <summary>
    /// Inserts the pair, or overwrites every non-key column of the existing row. The ON CONFLICT
    /// target needs a unique constraint on (ModelKey, Arm).
    /// </summary>
    private const string UpsertSql = """
        INSERT INTO ProbeEnvelopeProfiles (ModelKey, Arm, ContextLength, DeclaredContext, MaxOutput, Source, MeasuredByRunId, EvidenceRef, Note, UpdatedAt, NoteCode, NoteParams)
        VALUES (@ModelKey, @Arm, @ContextLength, @DeclaredContext, @MaxOutput, @Source,
                @MeasuredByRunId, @EvidenceRef, @Note, @UpdatedAt, @NoteCode, @NoteParams)
        ON CONFLICT(ModelKey, Arm) DO UPDATE SET
            ContextLength=@ContextLength, DeclaredContext=@DeclaredContext, MaxOutput=@MaxOutput,
            Source=@Source, MeasuredByRunId=@MeasuredByRunId, EvidenceRef=@EvidenceRef,
            Note=@Note, UpdatedAt=@UpdatedAt, NoteCode=@NoteCode, NoteParams=@NoteParams;
        """;

    public SqliteEnvelopeProfileStore(IDbConnectionFactory factory) : base(factory) { }

    public EnvelopeProfile? Get(string modelKey, string arm)
    {
        using var conn = Open();
        var row = conn.QuerySingleOrDefault<ProfileRow>(
            $"SELECT {Columns} FROM ProbeEnvelopeProfiles WHERE ModelKey = @ModelKey AND Arm = @Arm;",
            new { ModelKey = modelKey, Arm = arm });
        // An unknown pair returns null. QuerySingleOrDefault throws if more than one row matches.
        return row is null ? null : ToRecord(row);
    }

    public IReadOnlyList<EnvelopeProfile> List(string? modelKey = null)
    {
        using var conn = Open();
        // A null, empty or whitespace modelKey lists every profile ordered by model, then arm.
        // Otherwise only that model's profiles are returned, ordered by arm.
        var rows = string.IsNullOrWhiteSpace(modelKey)
            ? conn.Query<ProfileRow>(
                $"SELECT {Columns} FROM ProbeEnvelopeProfiles ORDER BY ModelKey, Arm;")
            : conn.Query<ProfileRow>(
                $"SELECT {Columns} FROM ProbeEnvelopeProfiles WHERE ModelKey = @ModelKey ORDER BY Arm;",
                new { ModelKey = modelKey });
        return rows.Select(ToRecord).ToList();
    }

    public void Upsert(EnvelopeProfile profile)
    {
        using var conn = Open();
        // UpdatedAt becomes UTC "O" text, so 14:00 at +02:00 is stored as 12:00 with a Z suffix. A
        // missing NoteParams is stored as SQL NULL, not the JSON text null.
        conn.Execute(UpsertSql, new
        {
            profile.ModelKey,
            profile.Arm,
            profile.ContextLength,
            profile.DeclaredContext,
            profile.MaxOutput,
            profile.Source,
            profile.MeasuredByRunId,
            profile.EvidenceRef,
            profile.Note,
            UpdatedAt = Format(profile.UpdatedAt),
            profile.NoteCode,
            NoteParams = profile.NoteParams is null ? null : JsonSerializer.Serialize(profile.NoteParams, Json),
        });
    }

    public bool Delete(string modelKey, string arm)
    {
        using var conn = Open();
        // Returns true only when a row was removed, so deleting a pair that is not stored returns
        // false.
        return conn.Execute(
            "DELETE FROM ProbeEnvelopeProfiles WHERE ModelKey = @ModelKey AND Arm = @Arm;",
            new { ModelKey = modelKey, Arm = arm }) > 0;
    }

    /// <summary>
    /// A blank NoteParams column maps to null. Otherwise it is deserialized into a dictionary whose
    /// object values come back as JsonElement.
    /// </summary>
    private static EnvelopeProfile ToRecord(ProfileRow r) => new(
        r.ModelKey,
        r.Arm,
        r.ContextLength,
        r.DeclaredContext,
        r.MaxOutput,
        r.Source,
        r.MeasuredByRunId,
        r.EvidenceRef,
        r.Note,
        Parse(r.UpdatedAt))
    {
        NoteCode = r.NoteCode,
        NoteParams = string.IsNullOrWhiteSpace(r.NoteParams)
            ? null : JsonSerializer.Deserialize<Dictionary<string, object?>>(r.NoteParams, Json),
    };

    /// <summary>
    /// Converting to UTC first gives every stored timestamp the same offset and format.
    /// </summary>
    private static string Format(System.DateTimeOffset t) => t.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// RoundtripKind reads the Z suffix as UTC, so the returned value has a zero offset, not the
    /// caller's original offset.
    /// </summary>
    private static System.DateTimeOffset Parse(string value) => System.DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Mirrors the table columns. UpdatedAt stays a string because it is stored as text, and the
    /// length columns are nullable.
    /// </summary>
    private sealed class ProfileRow
    {
        public string ModelKey { get; init; } = "";
        public string Arm { get; init; } = "";
        public long? ContextLength { get; init; }
        public long? DeclaredContext { get; init; }
        public long? MaxOutput { get; init; }
        public string Source { get; init; } = "";
        public string? MeasuredByRunId { get; init; }
        public string? EvidenceRef { get; init; }
        public string? Note { get; init; }
        public string UpdatedAt { get; init; } = "";
        public string? NoteCode { get; init; }
        public string? NoteParams { get; init; }
    }
}
