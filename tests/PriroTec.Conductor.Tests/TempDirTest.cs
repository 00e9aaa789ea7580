using Microsoft.Data.Sqlite;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Tests;

// Gecici klasorlu testlerin ortak tabani: klasor test sonunda silinir (once SQLite havuzu bosaltilir)
public abstract class TempDirTest : IDisposable
{
    protected readonly string dir = Directory.CreateTempSubdirectory("conductor-test-").FullName;

    // klasorde semasi kurulmus conductor.db
    public static SqliteConnectionFactory Database(string folder)
    {
        var db = new SqliteConnectionFactory(Path.Combine(folder, "conductor.db"));
        new ConductorDbBootstrapper(db).Initialize();
        return db;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(dir, true);
    }
}
