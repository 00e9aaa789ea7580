/*
 * Stores the latest LM Studio catalog reading as one row with Id 1: the model keys as a JSON array
 * and the read time as a round-trip ("O") UTC string. Record upserts that row in a transaction, so
 * each call replaces the previous snapshot, and Read returns null until the first Record.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>Katalogun son olculen halini tek satirda (Id = 1) tutar.</summary>
public sealed class SqliteLmStudioCatalogSnapshotStore : SqliteRepositoryBase, ILmStudioCatalogSnapshotStore
{
    public SqliteLmStudioCatalogSnapshotStore(IDbConnectionFactory factory) : base(factory) { }

    /// <summary>Hic olculmediyse null.</summary>
    public LmStudioCatalogSnapshot Read()
    {
        using var conn = Open();
        var r = conn.QuerySingleOrDefault<Row>("SELECT ModelKeys, ReadAt FROM LmStudioCatalogSnapshot WHERE Id = 1;");
        // A stored JSON null deserializes to null and becomes an empty list; RoundtripKind keeps
        // the offset that was written.
        return r is null ? null : new LmStudioCatalogSnapshot(
            JsonSerializer.Deserialize<List<string>>(r.ModelKeys) ?? [],
            DateTimeOffset.Parse(r.ReadAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
    }

    public void Record(IEnumerable<string> modelKeys) =>
        InTransaction((conn, tx) => conn.Execute("""
            INSERT INTO LmStudioCatalogSnapshot (Id, ModelKeys, ReadAt) VALUES (1, @ModelKeys, @ReadAt)
            ON CONFLICT(Id) DO UPDATE SET ModelKeys = excluded.ModelKeys, ReadAt = excluded.ReadAt;
            """, new
        {
            ModelKeys = JsonSerializer.Serialize(modelKeys.ToList()),
            ReadAt = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        }, tx));

    private sealed class Row
    {
        public string ModelKeys { get; init; } = "";
        public string ReadAt { get; init; } = "";
    }
}
