/*
 * Keeps execution profiles, ordered selection rules, per-phase overrides and one default profile
 * in four SQLite tables, and gives readers a snapshot of all four together. Every mutation goes
 * through Write, which runs its SQL in a transaction while holding the gate lock and then drops
 * the cached snapshot, so the next Snapshot call reloads from the database. Atomically holds the
 * same lock while loading a snapshot inside a transaction and running the caller's work on it.
 * Loading maps rows into private row classes with Dapper and converts them into domain records,
 * decoding JSON surface lists and round-trip timestamps.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PriroTec.Conductor.Persistence;
using Dapper;

namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>
/// Execution profile store backed by SQLite. A loaded snapshot is cached until the next write.
/// </summary>
public sealed class SqliteExecutionProfileStore(IDbConnectionFactory factory) : SqliteRepositoryBase(factory), IExecutionProfileStore
{
    /// <summary>
    /// Lock shared by Snapshot's reload, Write and Atomically, so through this instance a reload
    /// cannot interleave with a write.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Last loaded snapshot; null means the next Snapshot call must reload, and every write and
    /// Atomically reset it to null.
    /// </summary>
    private ExecutionProfileSnapshot? cache;

    public ExecutionProfileSnapshot Snapshot()
    {
        // The field is read once so that the null check and the return see the same snapshot; a
        // hit returns without taking the lock.
        var current = cache;
        if (current is not null) return current;
        // On a miss, concurrent callers queue on the lock and reuse the first Load's result
        // instead of each querying the database.
        lock (gate) return cache ??= Load();
    }

    /// <summary>
    /// Inserts or replaces by Name; surfaces are stored as JSON arrays, and with no fallback all
    /// four fallback columns are written as null.
    /// </summary>
    public void UpsertProfile(ExecutionProfile profile) => Write((conn, tx) => conn.Execute(
        "INSERT INTO ExecutionProfiles (Name, Catalog, ModelId, Effort, UpdatedAt, Surfaces,\n" +
        "    FallbackCatalog, FallbackModelId, FallbackEffort, FallbackSurfaces)\n" +
        "VALUES (@Name, @Catalog, @ModelId, @Effort, @UpdatedAt, @Surfaces,\n" +
        "    @FallbackCatalog, @FallbackModelId, @FallbackEffort, @FallbackSurfaces)\n" +
        "ON CONFLICT(Name) DO UPDATE SET Catalog=@Catalog, ModelId=@ModelId, Effort=@Effort, UpdatedAt=@UpdatedAt,\n" +
        "    Surfaces=@Surfaces, FallbackCatalog=@FallbackCatalog, FallbackModelId=@FallbackModelId,\n" +
        "    FallbackEffort=@FallbackEffort, FallbackSurfaces=@FallbackSurfaces;",
        new
        {
            profile.Name, profile.Primary.Catalog, profile.Primary.ModelId, profile.Primary.Effort, UpdatedAt = Format(profile.UpdatedAt),
            Surfaces = JsonSerializer.Serialize(profile.Primary.Surfaces),
            FallbackCatalog = profile.Fallback?.Catalog, FallbackModelId = profile.Fallback?.ModelId, FallbackEffort = profile.Fallback?.Effort,
            FallbackSurfaces = profile.Fallback is { } fb ? JsonSerializer.Serialize(fb.Surfaces) : null,
        }, tx));

    /// <summary>
    /// True only when a row was removed; an unknown name returns false but still clears the cache.
    /// </summary>
    public bool DeleteProfile(string name) => Write((conn, tx) => conn.Execute(
        "DELETE FROM ExecutionProfiles WHERE Name = @Name;", new { Name = name }, tx)) > 0;

    public ExecutionProfileRule SaveRule(ExecutionProfileRule rule)
    {
        // Built once for whichever branch runs; each rule axis is stored in its serialized text
        // form.
        var args = new
        {
            Id = rule.Id, Order = rule.Order,
            Intent = rule.Intent.Serialize(), WorkType = rule.WorkType.Serialize(),
            Scope = rule.Scope.Serialize(), Stack = rule.Stack.Serialize(),
            Profile = rule.Profile, UpdatedAt = Format(rule.UpdatedAt),
        };
        var id = Write((conn, tx) =>
        {
            // A non-zero Id updates in place; if no row has that Id, nothing changes and 0 comes
            // back, so saving rule 7 after it was deleted returns the rule with Id 0 rather than
            // recreating it.
            if (rule.Id != 0)
                return conn.Execute(
                    "UPDATE ExecutionProfileRules SET SortOrder=@Order, Intent=@Intent, WorkType=@WorkType, Scope=@Scope,\n" +
                    "    Stack=@Stack, Profile=@Profile, UpdatedAt=@UpdatedAt\nWHERE Id = @Id;", args, tx) > 0 ? rule.Id : 0;
            // Id 0 means a new rule: insert it and read back the rowid SQLite assigned, in the
            // same transaction.
            return conn.ExecuteScalar<int>(
                "INSERT INTO ExecutionProfileRules (SortOrder, Intent, WorkType, Scope, Stack, Profile, UpdatedAt)\n" +
                "VALUES (@Order, @Intent, @WorkType, @Scope, @Stack, @Profile, @UpdatedAt);\nSELECT last_insert_rowid();", args, tx);
        });
        return rule with { Id = id };
    }

    public bool DeleteRule(int id) => Write((conn, tx) => conn.Execute(
        "DELETE FROM ExecutionProfileRules WHERE Id = @Id;", new { Id = id }, tx)) > 0;

    /// <summary>
    /// Keyed by the project, task number and phase number triple; saving the same triple again
    /// replaces only the profile and timestamp.
    /// </summary>
    public void UpsertOverride(PhaseProfileOverride entry) => Write((conn, tx) => conn.Execute(
        "INSERT INTO PhaseProfileOverrides (Project, TaskNumber, PhaseNumber, Profile, UpdatedAt)\n" +
        "VALUES (@Project, @TaskNumber, @PhaseNumber, @Profile, @UpdatedAt)\n" +
        "ON CONFLICT(Project, TaskNumber, PhaseNumber) DO UPDATE SET Profile=@Profile, UpdatedAt=@UpdatedAt;",
        new { entry.Project, entry.TaskNumber, entry.PhaseNumber, entry.Profile, UpdatedAt = Format(entry.UpdatedAt) }, tx));

    public bool DeleteOverride(string project, int taskNumber, int phaseNumber) => Write((conn, tx) => conn.Execute(
        "DELETE FROM PhaseProfileOverrides WHERE Project = @Project AND TaskNumber = @TaskNumber " +
        "AND PhaseNumber = @PhaseNumber;", new { Project = project, TaskNumber = taskNumber, PhaseNumber = phaseNumber }, tx)) > 0;

    /// <summary>
    /// The default is a single row with Id 1, so each call overwrites it; its timestamp comes from
    /// the clock, not from the caller.
    /// </summary>
    public void SetDefault(string profile) => Write((conn, tx) => conn.Execute(
        "INSERT INTO ExecutionProfileDefault (Id, Profile, UpdatedAt) VALUES (1, @Profile, @UpdatedAt)\n" +
        "ON CONFLICT(Id) DO UPDATE SET Profile=@Profile, UpdatedAt=@UpdatedAt;",
        new { Profile = profile, UpdatedAt = Format(DateTimeOffset.UtcNow) }, tx));

    /// <summary>
    /// Runs the work on a snapshot loaded inside a transaction while the gate is held, so no write
    /// through this instance can land between the load and the end of the work.
    /// </summary>
    public T Atomically<T>(Func<ExecutionProfileSnapshot, T> work)
    {
        lock (gate)
        {
            try
            {
                return InTransaction((conn, tx) => work(Load(conn, tx)));
            }
            finally
            {
                // The cache is dropped on the way out regardless of whether the transaction or the caller's work threw.
                cache = null;
            }
        }
    }

    /// <summary>
    /// Common path for every mutation: the action runs in a transaction under the gate, and its
    /// result, an affected-row count or an id, is returned unchanged.
    /// </summary>
    private T Write<T>(Func<IDbConnection, IDbTransaction, T> action)
    {
        lock (gate)
        {
            var result = InTransaction(action);
            // Reached only when InTransaction returns normally; the next Snapshot then reloads
            // from the database.
            cache = null;
            return result;
        }
    }

    /// <summary>
    /// Opens its own connection and reads without a transaction; only Snapshot calls this overload.
    /// </summary>
    private ExecutionProfileSnapshot Load()
    {
        using var conn = Open();
        return Load(conn, null);
    }

    /// <summary>
    /// tx is null on the Snapshot path and is Atomically's transaction otherwise, so all four
    /// queries see the same state there.
    /// </summary>
    private static ExecutionProfileSnapshot Load(IDbConnection conn, IDbTransaction? tx)
    {
        // A fallback ModelSpec is built when either fallback catalog or model id is set, with the
        // missing one becoming an empty string; names are keyed case-insensitively, so two stored
        // names differing only in case make ToDictionary throw.
        var profiles = conn.Query<ProfileRow>(
            "SELECT Name, Catalog, ModelId, Effort, UpdatedAt, Surfaces, FallbackCatalog, FallbackModelId, " +
            "FallbackEffort, FallbackSurfaces FROM ExecutionProfiles;", transaction: tx)
            .Select(r => new ExecutionProfile(r.Name,
                new ModelSpec(r.Catalog, r.ModelId, r.Effort, SurfacesOf(r.Surfaces)), Parse(r.UpdatedAt),
                r.FallbackCatalog is null && r.FallbackModelId is null ? null
                    : new ModelSpec(r.FallbackCatalog ?? "", r.FallbackModelId ?? "", r.FallbackEffort, SurfacesOf(r.FallbackSurfaces))))
            .ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);

        // Rules come back ordered by SortOrder with Id breaking ties; the 64-bit integer columns
        // are narrowed to int.
        var rules = conn.Query<RuleRow>(
            "SELECT Id, SortOrder, Intent, WorkType, Scope, Stack, Profile, UpdatedAt FROM ExecutionProfileRules " +
            "ORDER BY SortOrder, Id;", transaction: tx)
            .Select(r => new ExecutionProfileRule((int)r.Id, (int)r.SortOrder, RuleAxis.Parse(r.Intent, "intent"),
                RuleAxis.Parse(r.WorkType, "work_type"), RuleAxis.Parse(r.Scope, "scope"), RuleAxis.Parse(r.Stack, "stack"),
                r.Profile, Parse(r.UpdatedAt)))
            .ToList();

        var overrides = conn.Query<OverrideRow>(
            "SELECT Project, TaskNumber, PhaseNumber, Profile, UpdatedAt FROM PhaseProfileOverrides " +
            "ORDER BY Project, TaskNumber, PhaseNumber;", transaction: tx)
            .Select(r => new PhaseProfileOverride(r.Project, (int)r.TaskNumber, (int)r.PhaseNumber, r.Profile, Parse(r.UpdatedAt)))
            .ToList();

        // Null when the default row has never been written.
        var defaultProfile = conn.QuerySingleOrDefault<string?>(
            "SELECT Profile FROM ExecutionProfileDefault WHERE Id = 1;", transaction: tx);

        return new ExecutionProfileSnapshot(profiles, rules, overrides, defaultProfile);
    }

    /// <summary>
    /// Blank or missing JSON yields null through the null-forgiving operator, while a stored JSON
    /// null yields an empty array.
    /// </summary>
    private static IReadOnlyList<string> SurfacesOf(string? json) =>
        string.IsNullOrWhiteSpace(json) ? null! : JsonSerializer.Deserialize<string[]>(json) ?? [];

    /// <summary>
    /// Timestamps are stored as UTC round-trip ("O") strings, which Parse reads back with
    /// RoundtripKind so the instant is preserved.
    /// </summary>
    private static string Format(DateTimeOffset t) => t.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
    private static DateTimeOffset Parse(string value) => DateTimeOffset.Parse(
        value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

#pragma warning disable CS8618
    /// <summary>
    /// Dapper fills these by matching column names to property names.
    /// </summary>
    private sealed class ProfileRow
    {
        public string Name { get; init; } = "";
        public string Catalog { get; init; } = "";
        public string ModelId { get; init; } = "";
        public string? Effort { get; init; }
        public string UpdatedAt { get; init; } = "";
        public string? Surfaces { get; init; }
        public string? FallbackCatalog { get; init; }
        public string? FallbackModelId { get; init; }
        public string? FallbackEffort { get; init; }
        public string? FallbackSurfaces { get; init; }
    }

    private sealed class RuleRow
    {
        /// <summary>
        /// Integer columns are read as long, the 64-bit type SQLite stores, and cast to int in
        /// Load.
        /// </summary>
        public long Id { get; init; }
        public long SortOrder { get; init; }
        public string Intent { get; init; } = "*";
        public string WorkType { get; init; } = "*";
        public string Scope { get; init; } = "*";
        public string Stack { get; init; } = "*";
        public string Profile { get; init; } = "";
        public string UpdatedAt { get; init; } = "";
    }

    private sealed class OverrideRow
    {
        public string Project { get; init; } = "";
        public long TaskNumber { get; init; }
        public long PhaseNumber { get; init; }
        public string Profile { get; init; } = "";
        public string UpdatedAt { get; init; } = "";
    }
#pragma warning restore CS8618
}
