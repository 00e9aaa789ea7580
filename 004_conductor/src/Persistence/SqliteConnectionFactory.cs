/*
 * Hands out open SQLite connections to one database file, creating its folder first. Each
 * connection gets a busy timeout so it waits on locks rather than failing at once.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace PriroTec.Conductor.Persistence;

public sealed class SqliteConnectionFactory : IDbConnectionFactory
{
    private readonly string connectionString;
    private readonly int busyTimeoutMs;
    public SqliteConnectionFactory(string databasePath, int busyTimeoutMs = 5000)
    {
        this.DatabasePath = databasePath;
        var dir = Path.GetDirectoryName(databasePath);
        // A bare file name yields no directory, so none is created.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        this.connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString();
        this.busyTimeoutMs = busyTimeoutMs;
    }

    public string DatabasePath { get; }
    public IDbConnection Create()
    {
        var conn = new SqliteConnection(this.connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Set on every open because it applies per connection; the default 5000 waits up to five
        // seconds.
        cmd.CommandText = $"PRAGMA busy_timeout={this.busyTimeoutMs};";
        cmd.ExecuteNonQuery();
        return conn;
    }

    internal void ClearPool()
    {
        // This connection only identifies the pool by its connection string and is never opened.
        using var c = new SqliteConnection(this.connectionString);
        SqliteConnection.ClearPool(c);
    }
}
