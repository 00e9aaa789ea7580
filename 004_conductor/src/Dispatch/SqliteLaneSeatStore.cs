/*
 * Stores lane seats in a SQLite LaneSeats table keyed by (Project, Lane) and converts between
 * LaneSeat objects and rows. Every read and write first looks up the "lane-seats" migration ledger
 * entry and refuses to run if it is marked failed. Writes trim the key columns and store Enabled
 * as 1/0/NULL, Areas as a JSON array and Kind in its canonical form. Reads reverse this through
 * the Row class and turn an unreadable Areas or Kind value into a named rejection instead of a
 * default. Upsert overwrites an existing row, while Insert only creates one.
 */
using System.Data;
using System.Text.Json;
using PriroTec.Conductor.Errors;
using Dapper;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch;

// Lane-seat ledger inside conductor.db. One row per (project, lane);
// Kind is work | review. Every write runs in its own transaction.
public sealed class SqliteLaneSeatStore : SqliteRepositoryBase, ILaneSeatStore
{
    public const string MigrationFailedCode = "lanes.migration.failed";

    /// <summary>
    /// On conflict every non-key column takes the new value, nulls included, so callers must pass
    /// the whole seat, not just the changed fields.
    /// </summary>
    const string UpsertSql = """
        INSERT INTO LaneSeats (Project, Lane, Role, Target, Enabled, Profile, Areas, Kind, UpdatedAt)
        VALUES (@Project, @Lane, @Role, @Target, @Enabled, @Profile, @Areas, @Kind, @At)
        ON CONFLICT(Project, Lane) DO UPDATE SET
            Role=excluded.Role, Target=excluded.Target,
            Enabled=excluded.Enabled, Profile=excluded.Profile, Areas=excluded.Areas, Kind=excluded.Kind,
            UpdatedAt=excluded.UpdatedAt;
        """;

    // Conditional create; an existing row is left untouched.
    const string InsertSql = """
        INSERT INTO LaneSeats (Project, Lane, Role, Target, Enabled, Profile, Areas, Kind, UpdatedAt)
        VALUES (@Project, @Lane, @Role, @Target, @Enabled, @Profile, @Areas, @Kind, @At)
        ON CONFLICT(Project, Lane) DO NOTHING;
        """;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public SqliteLaneSeatStore(IDbConnectionFactory factory) : base(factory)
    {
    }

    public string Source => $"LaneSeats ({Factory.DatabasePath})";

    public LanesConfig Load()
    {
        using var db = Open();
        // Load runs the migration check without a transaction, passing tx as null.
        ThrowIfMigrationFailed(db);
        // Rows come back sorted by project, then lane.
        var seats = db.Query<Row>(
                "SELECT Project, Lane, Role, Target, Enabled, Profile, Areas, Kind FROM LaneSeats ORDER BY Project, Lane;")
            .Select(r => r.ToSeat())
            .ToList();
        return new LanesConfig(true, Source, seats);
    }

    /// <summary>
    /// A single seat goes through UpsertAll so it gets the same transaction and migration check.
    /// </summary>
    public void Upsert(LaneSeat seat) => UpsertAll([seat]);

    /// <summary>
    /// Every seat is written inside the one InTransaction call. Parameters throws on an invalid
    /// Kind before that seat's statement runs.
    /// </summary>
    public void UpsertAll(IReadOnlyList<LaneSeat> seats) =>
        InTransaction((db, tx) =>
        {
            ThrowIfMigrationFailed(db, tx);
            foreach (var seat in seats)
            {
                Upsert(db, tx, seat);
            }
        });

    public bool Delete(string project, string lane) =>
        InTransaction((db, tx) =>
        {
            ThrowIfMigrationFailed(db, tx);
            // Keys are trimmed here as they are on write, so " a " deletes the row stored as "a".
            // The result is true only if a row was removed.
            return db.Execute(
                       "DELETE FROM LaneSeats WHERE Project=@Project AND Lane=@Lane;",
                       new { Project = project.Trim(), Lane = lane.Trim() },
                       transaction: tx) > 0;
        });

    // Conditional create: true means the row was created, false means another
    // writer owns this lane id already.
    public bool Insert(LaneSeat seat) =>
        InTransaction((db, tx) =>
        {
            ThrowIfMigrationFailed(db, tx);
            // DO NOTHING affects zero rows on a conflict, which yields false.
            return db.Execute(InsertSql, Parameters(seat), transaction: tx) > 0;
        });

    /// <summary>
    /// This overload does no migration check of its own and runs on whatever connection and
    /// transaction it is given.
    /// </summary>
    internal static void Upsert(IDbConnection db, IDbTransaction? tx, LaneSeat seat) =>
        db.Execute(UpsertSql, Parameters(seat), transaction: tx);

    static object Parameters(LaneSeat seat) => new
    {
        Project = seat.Project.Trim(),
        Lane = seat.Lane.Trim(),
        seat.Role,
        seat.Target,
        Enabled = seat.Enabled is null ? (int?)null : seat.Enabled.Value ? 1 : 0,
        seat.Profile,
        Areas = JsonSerializer.Serialize(seat.Areas, Json),
        Kind = LaneSeatKinds.Parse(seat.Kind) ?? LaneSeatKinds.Work,
        At = SettingsClock.Now(),
    };

    static void ThrowIfMigrationFailed(IDbConnection db, IDbTransaction? tx = null)
    {
        var state = SqliteStoreMigrationLedger.Find(db, tx, "lane-seats");
        // Only the status "failed" blocks the call; a missing entry or any other status lets it
        // proceed.
        if (state is not null && state.Status == "failed")
        {
            throw ConductorException.Rejected(
                MigrationFailedCode,
                Conductor.Messages.ConductorMessages.Text("lane.migration.failed", ("detail", state.Detail)),
                extensions: ErrorParams.Of(("detail", state.Detail)));
        }
    }

    sealed class Row
    {
        public string Project { get; init; } = "";
        public string Lane { get; init; } = "";
        public string? Role { get; init; }
        public string? Target { get; init; }
        public long? Enabled { get; init; }     // stored 1/0/NULL
        public string? Profile { get; init; }
        public string? Areas { get; init; }     // JSON array of aaa names / globs
        public string? Kind { get; init; }      // work | review

        /// <summary>
        /// Any nonzero stored Enabled reads as true, so a stored 2 also means enabled.
        /// </summary>
        public LaneSeat ToSeat() =>
            new(Project, Lane, Role, Target, Enabled is null ? null : Enabled.Value != 0, Profile)
            {
                Areas = ReadAreas(),
                Kind = ReadKind(),
            };

        // A stored Kind that does not parse is named too — never read as work.
        string ReadKind()
        {
            try
            {
                // A NULL or blank stored kind reads as work. An unrecognised one is rethrown with
                // the same code, the row's project and lane, and the original error as the inner
                // exception.
                return LaneSeatKinds.Parse(Kind) ?? LaneSeatKinds.Work;
            }
            catch (ConductorException ex)
            {
                throw ConductorException.Rejected(
                    "lane.kind.invalid",
                    Conductor.Messages.ConductorMessages.Text(
                        "lane.kind.unreadable",
                        ("project", Project),
                        ("lane", Lane),
                        ("error", ex.Message),
                        ("path", LaneSeatIdentity.OnDemandPath)),
                    inner: ex,
                    extensions: ErrorParams.Of(("project", Project), ("lane", Lane), ("raw", Kind)));
            }
        }

        // A stored Areas JSON that does not parse is a named problem, not a crash.
        IReadOnlyList<LaneAreaSelector> ReadAreas()
        {
            // A NULL or whitespace Areas column reads as an empty selector list.
            if (string.IsNullOrWhiteSpace(Areas))
            {
                return [];
            }

            try
            {
                return LaneAreaSelector.ParseList(JsonSerializer.Deserialize<string[]>(Areas, Json));
            }
            catch (Exception ex) when (ex is JsonException or ConductorException)
            {
                throw ConductorException.Rejected(
                    "lane.area.invalid",
                    Conductor.Messages.ConductorMessages.Text(
                        "lane.areas.unreadable",
                        ("project", Project),
                        ("lane", Lane),
                        ("areas", Areas),
                        ("error", ex.Message),
                        ("path", LaneSeatIdentity.OnDemandPath)),
                    inner: ex,
                    extensions: LaneAreaSelector.InvalidParams(
                        null, null, null, Project, Lane, Areas));
            }
        }
    }
}
