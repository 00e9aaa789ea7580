/*
 * Stores work folder settings in a SQLite WorkFolders table and turns each row back into a
 * WorkFolder. Reads share the Select column list and the private Row class, whose ToFolder turns
 * JSON text into string arrays, 0/1 integers into bools and timestamp text into DateTimeOffset
 * values. Save runs its existence check, path clash check, write and read-back inside one
 * transaction. The Record methods each update their own group of columns on a separate connection.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PriroTec.Conductor.Persistence;
using Dapper;

namespace PriroTec.Conductor.Settings;

/// <summary>Calisma klasorleri deposu (SQLite).</summary>
public sealed class SqliteWorkFolderStore : SqliteRepositoryBase, IWorkFolderStore
{
    /// <summary>
    /// Dapper fills Row by matching these column names to Row's property names, so a new column
    /// here needs a property of the same name there.
    /// </summary>
    private const string Select =
        "SELECT Id, Path, Editor, Projects, Role, Surfaces, CoordinatorMcp, PatLifetimeSeconds, "
        + "SelectedScopes, KeyId, KeyExpiresAt, KeyRequestedLifetimeSeconds, AppliedAt, ApplyOutcome, "
        + "UpdatedAt, CoordinatorWrittenAt, KeyMintedAt FROM WorkFolders";

    public SqliteWorkFolderStore(IDbConnectionFactory factory) : base(factory) { }

    public IReadOnlyList<WorkFolder> List()
    {
        using var conn = Open();
        return conn.Query<Row>($"{Select} ORDER BY Id;")
            .Select(r => r.ToFolder())
            .ToList();
    }

    public WorkFolder? Find(int id)
    {
        using var conn = Open();
        // Querying as Row? gives null when no row has this id, and the ?. then skips ToFolder.
        return conn.QueryFirstOrDefault<Row?>(Select + " WHERE Id=@Id;", new { Id = id })?.ToFolder();
    }

    public WorkFolderWrite Save(int? id, WorkFolderInput input)
        => InTransaction((conn, tx) =>
        {
            // When an id is given but no row has it, nothing is written and the result is marked
            // Missing, with no folder and no clash.
            if (id is int current && conn.ExecuteScalar<int?>("SELECT Id FROM WorkFolders WHERE Id=@Id;", new { Id = current }, tx) is null)
                return new WorkFolderWrite(null, null, Missing: true);
            // IFNULL(@Id, -1) lets one query serve both cases. On insert, every row is checked. On
            // update, every other row is checked. For example, saving folder 3 with its own path
            // finds no clash, but if folder 5 already has that path, 5 is returned.
            var clash = conn.ExecuteScalar<int?>("SELECT Id FROM WorkFolders WHERE Path=@Path AND Id<>IFNULL(@Id, -1);",
                new { Path = input.Path, Id = id }, tx);
            if (clash is not null)
                return new WorkFolderWrite(null, clash, Missing: false);
            // The array fields are stored as JSON text and the flag as 0 or 1. The single At value
            // becomes UpdatedAt.
            var values = new
            {
                Id = id,
                input.Path,
                input.Editor,
                Projects = JsonSerializer.Serialize(input.Projects, Json),
                input.Role,
                Surfaces = JsonSerializer.Serialize(input.Surfaces, Json),
                CoordinatorMcp = input.CoordinatorMcp ? 1 : 0,
                input.PatLifetimeSeconds,
                SelectedScopes = JsonSerializer.Serialize(input.SelectedScopes, Json),
                At = SettingsClock.Now(),
            };
            int rowId;
            if (id is int update)
            {
                // This update leaves the key, apply-outcome and coordinator columns untouched, so
                // those values survive an edit of the folder settings.
                conn.Execute("""
                UPDATE WorkFolders SET Path=@Path, Editor=@Editor, Projects=@Projects, Role=@Role, Surfaces=@Surfaces,
                    CoordinatorMcp=@CoordinatorMcp, PatLifetimeSeconds=@PatLifetimeSeconds, SelectedScopes=@SelectedScopes,
                    UpdatedAt=@At
                WHERE Id=@Id;
                """, values, tx);
                rowId = update;
            }
            else
                rowId = conn.ExecuteScalar<int>("""
                INSERT INTO WorkFolders (Path, Editor, Projects, Role, Surfaces, CoordinatorMcp, PatLifetimeSeconds,
                    SelectedScopes, UpdatedAt)
                VALUES (@Path, @Editor, @Projects, @Role, @Surfaces, @CoordinatorMcp, @PatLifetimeSeconds, @SelectedScopes, @At);
                SELECT last_insert_rowid();
                """, values, tx);
            // Reading the row back inside the same transaction returns exactly what was stored,
            // including columns the insert did not set.
            var folder = conn.QueryFirst<Row>(Select + " WHERE Id=@Id;", new { Id = rowId }, tx).ToFolder();
            return new WorkFolderWrite(folder, null, Missing: false);
        });

    public void RecordKey(int id, string keyId, DateTimeOffset keyExpiresAt, int? requestedLifetimeSeconds,
        DateTimeOffset keyMintedAt)
    {
        using var conn = Open();
        // Dates are written as round-trip "O" strings, which keep the offset, so Row's Parse can
        // read them back unchanged.
        conn.Execute("""
            UPDATE WorkFolders SET KeyId=@KeyId, KeyExpiresAt=@ExpiresAt, KeyRequestedLifetimeSeconds=@Requested,
                KeyMintedAt=@MintedAt
            WHERE Id=@Id;
            """, new
        {
            Id = id, KeyId = keyId,
            ExpiresAt = keyExpiresAt.ToString("O", CultureInfo.InvariantCulture),
            Requested = requestedLifetimeSeconds,
            MintedAt = keyMintedAt.ToString("O", CultureInfo.InvariantCulture),
        });
    }

    public void RecordOutcome(int id, string outcome)
    {
        using var conn = Open();
        // If no row has this id, zero rows change and no error is raised; the same holds for the
        // other Record methods.
        conn.Execute("UPDATE WorkFolders SET AppliedAt=@At, ApplyOutcome=@Outcome WHERE Id=@Id;",
            new { Id = id, At = SettingsClock.Now(), Outcome = outcome });
    }

    public void RecordCoordinatorWritten(int id)
    {
        using var conn = Open();
        conn.Execute("UPDATE WorkFolders SET CoordinatorWrittenAt=@At WHERE Id=@Id;",
            new { Id = id, At = SettingsClock.Now() });
    }

    public bool Delete(int id)
    {
        using var conn = Open();
        // Returns true only if a row was actually removed.
        return conn.Execute("DELETE FROM WorkFolders WHERE Id=@Id;", new { Id = id }) > 0;
    }

    /// <summary>
    /// The same Web-default options are used for writing and reading, so the stored JSON text
    /// round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed class Row
    {
        public long Id { get; init; }
        public string Path { get; init; } = "";
        public string Editor { get; init; } = "";
        public string Projects { get; init; } = "[]";
        public string Role { get; init; } = "";
        public string Surfaces { get; init; } = "[]";
        public long CoordinatorMcp { get; init; }
        public long PatLifetimeSeconds { get; init; }
        public string SelectedScopes { get; init; } = "[]";
        public string? KeyId { get; init; }
        public string? KeyExpiresAt { get; init; }
        public long? KeyRequestedLifetimeSeconds { get; init; }
        public string? AppliedAt { get; init; }
        public string? ApplyOutcome { get; init; }
        public string UpdatedAt { get; init; } = "";
        public string? CoordinatorWrittenAt { get; init; }
        public string? KeyMintedAt { get; init; }

        /// <summary>
        /// A stored JSON null deserializes to null, which the ?? turns into an empty array. The
        /// long columns are cast down to int.
        /// </summary>
        public WorkFolder ToFolder() => new(
            (int)Id,
            Path,
            Editor,
            JsonSerializer.Deserialize<string[]>(Projects, Json) ?? [],
            Role,
            JsonSerializer.Deserialize<string[]>(Surfaces, Json) ?? [],
            CoordinatorMcp != 0,
            (int)PatLifetimeSeconds,
            JsonSerializer.Deserialize<string[]>(SelectedScopes, Json) ?? [],
            KeyId,
            ParseOrNull(KeyExpiresAt),
            KeyRequestedLifetimeSeconds is { } requested ? (int)requested : null,
            ParseOrNull(AppliedAt),
            ApplyOutcome,
            Parse(UpdatedAt),
            ParseOrNull(CoordinatorWrittenAt),
            ParseOrNull(KeyMintedAt));

        private static DateTimeOffset Parse(string value) => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture);
        /// <summary>
        /// Null text stays null, but text that is not a valid date makes Parse throw.
        /// </summary>
        private static DateTimeOffset? ParseOrNull(string? value) => value is null ? null : Parse(value);
    }
}
