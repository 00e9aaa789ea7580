/*
 * Stores a candidate flag and an optional label for each model key in a SQLite table. ListAll
 * returns every row ordered by key. Set trims the key, upserts the row in a transaction, then
 * reads the stored row back with the same connection and transaction. Raw rows hold the flag as an
 * integer and the time as text, and ToRecord turns them into records.
 */
using System.Data;
using System.Globalization;
using Dapper;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Dispatch.Local;

public sealed record LocalModelCandidate(
    string ModelKey,
    bool Candidate,
    string Label,
    DateTimeOffset UpdatedAt);

public sealed class SqliteLocalModelCandidateStore : SqliteRepositoryBase, ILocalModelCandidateStore
{
    private const string Columns = "ModelKey, Candidate, Label, UpdatedAt";

    // Label NULL olabilir; CASE ile korunur.
    private const string UpsertSql = """
        INSERT INTO LocalModelCandidates (ModelKey, Candidate, Label, UpdatedAt)
        VALUES (@ModelKey, @Candidate, @Label, @UpdatedAt)
        ON CONFLICT(ModelKey) DO UPDATE SET
            Candidate = excluded.Candidate,
            Label = CASE WHEN @KeepLabel = 1 THEN LocalModelCandidates.Label ELSE excluded.Label END,
            UpdatedAt = excluded.UpdatedAt;
        """;

    public SqliteLocalModelCandidateStore(IDbConnectionFactory factory) : base(factory) { }

    public IReadOnlyList<LocalModelCandidate> ListAll()
    {
        using var conn = Open();
        return conn.Query<Row>($"SELECT {Columns} FROM LocalModelCandidates ORDER BY ModelKey;")
            .Select(ToRecord).ToList();
    }

    public LocalModelCandidate Set(string modelKey, bool candidate, string? label)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelKey);
        // A null label keeps the stored one. Empty or whitespace sets KeepLabel 0 and Label null,
        // which clears it. "  gpu " is stored as "gpu".
        var keepLabel = label is null; // null = dokunma, string = üzerine yaz
        var storedLabel = string.IsNullOrWhiteSpace(label) ? null : label.Trim();

        return InTransaction((conn, tx) =>
        {
            conn.Execute(UpsertSql, new
            {
                ModelKey = modelKey.Trim(),
                Candidate = candidate ? 1 : 0,
                Label = storedLabel,
                KeepLabel = keepLabel ? 1 : 0,
                UpdatedAt = DateTimeOffset.UtcNow.UtcDateTime.ToString("O", CultureInfo.InvariantCulture)
            }, tx);

            // The row is read back so the returned record shows a label that was kept rather than
            // the null that was passed in.
            return ToRecord(conn.QuerySingle<Row>(
                $"SELECT {Columns} FROM LocalModelCandidates WHERE ModelKey = @ModelKey;",
                new { ModelKey = modelKey.Trim() }, tx));
        });
    }

    private static LocalModelCandidate ToRecord(Row r) => new(
        r.ModelKey,
        r.Candidate != 0,
        r.Label,
        DateTimeOffset.Parse(r.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));

    private sealed class Row
    {
        public string ModelKey { get; init; } = "";
        public long Candidate { get; init; }
        public string? Label { get; init; }
        public string UpdatedAt { get; init; } = "";
    }
}
