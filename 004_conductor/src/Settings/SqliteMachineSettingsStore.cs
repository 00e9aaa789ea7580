/*
 * Keeps machine settings as key/value rows in the MachineSettings table, each stamped with an
 * UpdatedAt time. Every method opens its own connection through Open() and disposes it before
 * returning. Set stamps each write with SettingsClock.Now(), and List parses that stored text back
 * into a DateTimeOffset.
 */
using System.Data;
using System.Globalization;
using PriroTec.Conductor.Persistence;
using Dapper;

namespace PriroTec.Conductor.Settings;

/// <summary>Dapper-backed <see cref="IMachineSettingsStore"/> over the shared Conductor database.</summary>
public sealed class SqliteMachineSettingsStore(IDbConnectionFactory factory) : SqliteRepositoryBase(factory), IMachineSettingsStore
{
    /// <summary>
    /// Returns null when no row has this key, since QueryFirstOrDefault falls back to the default
    /// for string.
    /// </summary>
    public string? Get(string key)
    {
        using var connection = Open();
        return connection.QueryFirstOrDefault<string>(
            "SELECT Value FROM MachineSettings WHERE Key=@Key;",
            new { Key = key });
    }

    public IReadOnlyList<MachineSetting> List()
    {
        using var connection = Open();
        // Rows come back sorted by key; one UpdatedAt value that DateTimeOffset.Parse cannot read
        // throws and fails the whole listing.
        return connection.Query<Row>("SELECT Key, Value, UpdatedAt FROM MachineSettings ORDER BY Key;")
            .Select(r => new MachineSetting(r.Key, r.Value, DateTimeOffset.Parse(r.UpdatedAt, CultureInfo.InvariantCulture)))
            .ToList();
    }

    /// <summary>
    /// Works as an upsert: a new key inserts a row, while an existing key keeps its row but takes
    /// the new value and timestamp, so repeated calls never raise a duplicate-key error.
    /// </summary>
    public void Set(string key, string value)
    {
        using var connection = Open();
        connection.Execute(
            """
            INSERT INTO MachineSettings (Key, Value, UpdatedAt) VALUES (@Key, @Value, @At)
            ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value, UpdatedAt=excluded.UpdatedAt;
            """,
            new { Key = key, Value = value, At = SettingsClock.Now() });
    }

    public bool Delete(string key)
    {
        using var connection = Open();
        // True only when a row was actually removed, so deleting a key that is not stored returns
        // false.
        return connection.Execute("DELETE FROM MachineSettings WHERE Key=@Key;", new { Key = key }) > 0;
    }

    /// <summary>Dapper row for a machine setting.</summary>
    private sealed class Row
    {
        /// <summary>The setting key.</summary>
        public string Key { get; init; } = "";
        /// <summary>The setting value.</summary>
        public string Value { get; init; } = "";
        /// <summary>ISO-8601 last-updated timestamp.</summary>
        public string UpdatedAt { get; init; } = "";
    }
}
