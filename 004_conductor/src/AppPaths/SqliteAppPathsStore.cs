/*
 * Keeps a map from app key to folder in the AppPaths table. Load and Read return it with
 * case-insensitive keys, and Seed upserts entries in one transaction.
 */
using System.Data;
using Dapper;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.AppPaths;

/// <summary>AppPaths tablosu: app anahtari -> klasor (AppPathsFile'in DB karsiligi); anahtar buyuk/kucuk harf duyarsiz.</summary>
public sealed class SqliteAppPathsStore(IDbConnectionFactory factory)
{
    public IReadOnlyDictionary<string, string> Load()
    {
        using var db = factory.Create();
        return Read(db, null);
    }

    /// <summary>Kayitlari anahtar bazinda UPSERT eder; tek islem.</summary>
    public void Seed(IReadOnlyDictionary<string, string> paths)
    {
        using var db = factory.Create();
        using var tx = db.BeginTransaction();
        // A key that already exists gets the new path, and stored keys missing from paths are left
        // alone. An empty dictionary commits nothing.
        foreach (var (key, path) in paths)
            db.Execute("INSERT INTO AppPaths (Key, Path) VALUES (@Key, @Path) ON CONFLICT(Key) DO UPDATE SET Path = excluded.Path;",
                new { Key = key, Path = path }, tx);
        tx.Commit();
    }

    /// <summary>
    /// The tx argument lets callers read inside their own transaction. Two stored keys that differ
    /// only in case make ToDictionary throw.
    /// </summary>
    public static Dictionary<string, string> Read(IDbConnection db, IDbTransaction? tx) =>
        db.Query<(string Key, string Path)>("SELECT Key, Path FROM AppPaths;", transaction: tx)
            .ToDictionary(r => r.Key, r => r.Path, StringComparer.OrdinalIgnoreCase);
}
