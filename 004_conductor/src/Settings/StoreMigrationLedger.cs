using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.Json;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Persistence;
using Dapper;

namespace PriroTec.Conductor.Settings;

/// <summary>The lookup codes of the store migration detail templates, plus the slot
/// names their coded parts ride under.</summary>
public static class StoreMigrationDetailCodes
{
    public const string PatParentsStoreUnreadable = "store.migration.pat.parents.store.unreadable";
    public const string PatParentsFileUnreadable = "store.migration.pat.parents.file.unreadable";
    public const string PatParentsReadbackMismatch = "store.migration.pat.parents.readback.mismatch";
    public const string PatParentsMigrated = "store.migration.pat.parents.migrated";
    public const string EnvStoreUnreadable = "store.migration.env.store.unreadable";
    public const string EnvReadbackMissing = "store.migration.env.readback.missing";
    public const string EnvRewriteUnparsed = "store.migration.env.rewrite.unparsed";
    public const string EnvMigrated = "store.migration.env.migrated";
    public const string CoordinatorPatStoreUnreadable = "store.migration.coordinator.pat.store.unreadable";
    public const string CoordinatorPatPending = "store.migration.coordinator.pat.pending";
    public const string CoordinatorPatReadbackRemaining = "store.migration.coordinator.pat.readback.remaining";
    public const string CoordinatorPatMigrated = "store.migration.coordinator.pat.migrated";
    public const string CoordinatorPatRevokeKey = "store.migration.coordinator.pat.revoke.key";
    public const string CoordinatorPatRevokeUnknown = "store.migration.coordinator.pat.revoke.unknown";
    public const string CoordinatorPatRevokeNone = "store.migration.coordinator.pat.revoke.none";
    public const string ModelConfigAbsent = "store.migration.model.config.absent";
    public const string ModelConfigPreLedger = "store.migration.model.config.pre.ledger";
    public const string ModelConfigMigrated = "store.migration.model.config.migrated";
    public const string ProjectCheckoutsNone = "store.migration.project.checkouts.none";
    public const string ProjectCheckoutsBlankDropped = "store.migration.project.checkouts.blank.dropped";
    public const string ProjectCheckoutsDeferred = "store.migration.project.checkouts.deferred";
    public const string ProjectCheckoutsMigrated = "store.migration.project.checkouts.migrated";
    public const string ProjectCheckoutsLeftNoProject = "store.migration.project.checkouts.left.no.project";
    public const string ProjectCheckoutsLeftRootUnresolved = "store.migration.project.checkouts.left.root.unresolved";
    public const string LaneSeatsAbsent = "store.migration.lane.seats.absent";
    public const string LaneSeatsUnreadable = "store.migration.lane.seats.unreadable";
    public const string LaneSeatsMigrated = "store.migration.lane.seats.migrated";
    public const string LaneTreesNone = "store.migration.lane.trees.none";
    public const string LaneTreesDeferred = "store.migration.lane.trees.deferred";
    public const string LaneTreesMigrated = "store.migration.lane.trees.migrated";
    public const string LaneTreesLeftName = "store.migration.lane.trees.left.name";
    public const string LaneTreesLeftProject = "store.migration.lane.trees.left.project";
    public const string LaneTreesLeftApp = "store.migration.lane.trees.left.app";
    public const string SeatHistoryDeferred = "store.migration.lane.seat.history.deferred";
    public const string SeatHistoryNone = "store.migration.lane.seat.history.none";
    public const string SeatHistorySeeded = "store.migration.lane.seat.history.seeded";
    public const string RunnerTargetUnset = "store.migration.runner.target.unset";
    public const string RunnerTargetInvalid = "store.migration.runner.target.invalid";
    public const string RunnerTargetKept = "store.migration.runner.target.kept";
    public const string RunnerTargetMigrated = "store.migration.runner.target.migrated";
    public const string RunnerPathsStopped = "store.migration.runner.paths.stopped";
    public const string RunnerPathsNone = "store.migration.runner.paths.none";
    public const string RunnerPathsMigrated = "store.migration.runner.paths.migrated";
    public const string RunnerPathsProblemUnbucketed = "store.migration.runner.paths.problem.unbucketed";
    public const string RunnerPathsProblemConflict = "store.migration.runner.paths.problem.conflict";
    public const string RunnerPathsProblemRule = "store.migration.runner.paths.problem.rule";
    public const string RunnerPathsCareConflict = "store.migration.runner.paths.care.conflict";
    public const string RunnerPathsCareUnbucketed = "store.migration.runner.paths.care.unbucketed";
    public const string RunnerPathsNoteWritten = "store.migration.runner.paths.note.written";
    public const string RunnerPathsNoteOverridden = "store.migration.runner.paths.note.overridden";
    public const string RunnerPathsValueSeat = "store.migration.runner.paths.value.seat";
    public const string RunnerPathsValueMachine = "store.migration.runner.paths.value.machine";
    public const string LocalCatalogCandidatesNone = "store.migration.local.catalog.candidates.none";
    public const string LocalCatalogCandidatesMigrated = "store.migration.local.catalog.candidates.migrated";
    public const string LocalCatalogCandidatesModel = "store.migration.local.catalog.candidates.model";
    public const string LocalCatalogCandidatesFailed = "store.migration.local.catalog.candidates.failed";
    public const string ProbeFixturesPackageMissing = "store.migration.probe.fixtures.package.missing";
    public const string ProbeFixturesFailed = "store.migration.probe.fixtures.failed";
    public const string ProbeFixturesMigrated = "store.migration.probe.fixtures.migrated";

    public const string RevocationsSlot = "revocations";
    public const string LeftSlot = "left";
    public const string ErrorSlot = "error";
    public const string ProblemsSlot = "problems";
    public const string CaresSlot = "cares";
    public const string NotesSlot = "notes";
    public const string ValuesSlot = "values";
    public const string ModelsSlot = "models";

    /// <summary>Every detail template code, for the catalogue coverage check.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        LocalCatalogCandidatesNone,
        LocalCatalogCandidatesMigrated,
        LocalCatalogCandidatesModel,
        LocalCatalogCandidatesFailed,
        ProbeFixturesPackageMissing,
        ProbeFixturesFailed,
        ProbeFixturesMigrated,
        PatParentsStoreUnreadable,
        PatParentsFileUnreadable,
        PatParentsReadbackMismatch,
        PatParentsMigrated,
        EnvStoreUnreadable,
        EnvReadbackMissing,
        EnvRewriteUnparsed,
        EnvMigrated,
        CoordinatorPatStoreUnreadable,
        CoordinatorPatPending,
        CoordinatorPatReadbackRemaining,
        CoordinatorPatMigrated,
        CoordinatorPatRevokeKey,
        CoordinatorPatRevokeUnknown,
        CoordinatorPatRevokeNone,
        ModelConfigAbsent,
        ModelConfigPreLedger,
        ModelConfigMigrated,
        ProjectCheckoutsNone,
        ProjectCheckoutsBlankDropped,
        ProjectCheckoutsDeferred,
        ProjectCheckoutsMigrated,
        ProjectCheckoutsLeftNoProject,
        ProjectCheckoutsLeftRootUnresolved,
        LaneSeatsAbsent,
        LaneSeatsUnreadable,
        LaneSeatsMigrated,
        LaneTreesNone,
        LaneTreesDeferred,
        LaneTreesMigrated,
        LaneTreesLeftName,
        LaneTreesLeftProject,
        LaneTreesLeftApp,
        SeatHistoryDeferred,
        SeatHistoryNone,
        SeatHistorySeeded,
        RunnerTargetUnset,
        RunnerTargetInvalid,
        RunnerTargetKept,
        RunnerTargetMigrated,
        RunnerPathsStopped,
        RunnerPathsNone,
        RunnerPathsMigrated,
        RunnerPathsProblemUnbucketed,
        RunnerPathsProblemConflict,
        RunnerPathsProblemRule,
        RunnerPathsCareConflict,
        RunnerPathsCareUnbucketed,
        RunnerPathsNoteWritten,
        RunnerPathsNoteOverridden,
        RunnerPathsValueSeat,
        RunnerPathsValueMachine,
    ];
}

/// <summary>One store migration step and how it went, set once when the step
/// runs and reported by the report surface. <see cref="StoreMigrationStatus"/>
/// holds the values; every step records exactly one of them.</summary>
/// <param name="Step">Which step this is: one of <see cref="StoreMigrationSteps"/>.</param>
/// <param name="Status">The outcome: one of <see cref="StoreMigrationStatus"/>.</param>
/// <param name="Detail">The summary a developer reads: string interpolation at the
/// C# edge, carrying the entry-scoped facts and rendered in the configured culture.
/// Always set; holds the coded text's default-culture rendering when coded, so the
/// text column reads the same in every culture. Never a lookup key (§9).</param>
/// <param name="UpdatedAt">When this recording was written.</param>
/// <param name="DetailCode">The <see cref="StoreMigrationDetailCodes"/> of the lookup
/// template whose interpolation is <see cref="Detail"/>; null when the detail is
/// fixed text. The culture replay looks this up per state and renders its params.</param>
/// <param name="DetailParams">The template's named values, captured at the site
/// that computed them.</param>
/// <param name="DetailParts">The parts of <see cref="Detail"/> rendered from
/// templates of their own, concatenated with no separator. Null means there are none.</param>
public sealed record StoreMigrationState(
    string Step,
    string Status,
    string Detail,
    DateTimeOffset UpdatedAt)
{
    /// <summary>The lookup code of <see cref="Detail"/>'s template, or null when
    /// the detail is fixed text.</summary>
    public string? DetailCode { get; init; }

    /// <summary>The template's named values captured at the site.</summary>
    public IReadOnlyDictionary<string, object>? DetailParams { get; init; }

    /// <summary><see cref="Detail"/>'s parts rendered from templates of their own,
    /// concatenated with no separator; null when there are none.</summary>
    public IReadOnlyList<CodedPart>? DetailParts { get; init; }
}

/// <summary>The migration ledger contract. Methods on a transaction belong on implementations
/// and stores; this interface stays transaction-free.</summary>
public interface IStoreMigrationLedger
{
    /// <summary>The recorded state of each known step, in step order. Steps not yet run are
    /// absent.</summary>
    IReadOnlyList<StoreMigrationState> List();

    /// <summary>One step's recorded state: null when it has not run; <c>Status</c>
    /// tells how it went.</summary>
    StoreMigrationState? Find(string step);

    /// <summary>Record how a step went; a re-run overwrites the step's state. The
    /// detail is a summary a developer reads, so carrying the entry-scoped facts by
    /// interpolation is fine here; any text the UI displays goes in a lookup value
    /// instead (§9), carried as <see cref="CodedText"/>. A placeholderless catalogue
    /// template hands over its own code and text, so the catalogue coverage guard
    /// sees it as one; anything with values stays interpolated, and named values
    /// that double as templates ride in <paramref name="parts"/> (their rendering
    /// concatenated, no separator), so the guard sees the template each renders from.</summary>
    void Set(string step, string status, CodedText detail,
        IReadOnlyList<CodedPart>? parts = null);
}

/// <summary>
/// SQLite implementation of <see cref="IStoreMigrationLedger"/>, over the StoreMigrations
/// table the store creates.
/// </summary>
public sealed class SqliteStoreMigrationLedger : SqliteRepositoryBase, IStoreMigrationLedger
{
    /// <summary>The ledger's column list: the base columns plus the detail's code,
    /// captured values, and rendered parts.</summary>
    private const string Columns = "Step, Status, Detail, UpdatedAt, DetailCode, DetailParams, DetailParts";

    /// <summary>Serializer for the parameter map and parts list a ledger row carries.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Creates a ledger over the given database connection factory.</summary>
    public SqliteStoreMigrationLedger(IDbConnectionFactory factory) : base(factory)
    {
    }

    /// <summary>A ledger row as read from the database; the detail's code, parameter map,
    /// and parts ride as nullable strings.</summary>
    private sealed class Row
    {
        public string Step { get; init; } = "";
        public string Status { get; init; } = "";
        public string? Detail { get; init; }
        public string UpdatedAt { get; init; } = "";
        public string? DetailCode { get; init; }
        public string? DetailParams { get; init; }
        public string? DetailParts { get; init; }

        /// <summary>Decodes the row and its stored parameter map and parts.</summary>
        public StoreMigrationState ToState() => new(Step, Status, Detail,
                DateTimeOffset.Parse(UpdatedAt, CultureInfo.InvariantCulture))
        {
            DetailCode = DetailCode,
            DetailParams = string.IsNullOrWhiteSpace(DetailParams)
                ? null
                : JsonSerializer.Deserialize<Dictionary<string, object>>(DetailParams!, Json),
            DetailParts = string.IsNullOrWhiteSpace(DetailParts)
                ? null
                : JsonSerializer.Deserialize<List<CodedPart>>(DetailParts!, Json),
        };
    }

    /// <summary>Reads one step's recorded state, or null when it has not run.</summary>
    public StoreMigrationState? Find(string step)
    {
        using var db = Open();
        return Find(db, null, step);
    }

    /// <summary>Transaction-composable form of <see cref="Find(string)"/>, reading
    /// through <paramref name="tx"/> when it is non-null.</summary>
    internal static StoreMigrationState? Find(IDbConnection db, IDbTransaction? tx, string step)
        => db.QueryFirstOrDefault<Row>(
            $"SELECT {Columns} FROM StoreMigrations WHERE Step=@Step;", new { Step = step }, tx)?.ToState();

    /// <summary>Lists the recorded state of every step, ordered by step name.</summary>
    public IReadOnlyList<StoreMigrationState> List()
    {
        using var db = Open();
        return db.Query<Row>($"SELECT {Columns} FROM StoreMigrations ORDER BY Step;")
            .Select(r => r.ToState())
            .ToList();
    }

    /// <summary>Records a step's outcome and detail, creating or overwriting its ledger row.</summary>
    public void Set(string step, string status, CodedText detail,
        IReadOnlyList<CodedPart>? parts = null) =>
        InTransaction((db, tx) => Set(db, tx, step, status, detail, parts));

    /// <summary>Transaction-composable form of <see cref="Set(string, string, CodedText, IReadOnlyList{CodedPart}?)"/>;
    /// upserts the step's row on <paramref name="db"/> within <paramref name="tx"/>.</summary>
    internal static void Set(IDbConnection db, IDbTransaction? tx,
        string step, string status, CodedText detail,
        IReadOnlyList<CodedPart>? parts = null)
        => db.Execute(@"INSERT INTO StoreMigrations (Step, Status, Detail, UpdatedAt, DetailCode, DetailParams, DetailParts)
VALUES (@Step, @Status, @Detail, @At, @DetailCode, @DetailParams, @DetailParts)
ON CONFLICT(Step) DO UPDATE SET Status=excluded.Status, Detail=excluded.Detail, UpdatedAt=excluded.UpdatedAt,
    DetailCode=excluded.DetailCode, DetailParams=excluded.DetailParams, DetailParts=excluded.DetailParts;",
            new
            {
                Step = step,
                Status = status,
                Detail = detail.Text,
                At = SettingsClock.Now(),
                DetailCode = detail.Code,
                DetailParams = JsonSerializer.Serialize(detail.Params, Json),
                DetailParts = JsonSerializer.Serialize(parts ?? Array.Empty<CodedPart>(), Json),
            }, tx);
}

/// <summary>Report shaping for the migration ledger.</summary>
public static class StoreMigrationView
{
    /// <summary>Shape one step's recorded state; the coded text carries its code, its
    /// captured values, and its rendered parts when the step recorded them, so culture
    /// callers localize its <c>Detail</c> while the report stays fully rendered (§9).</summary>
    public static object Of(StoreMigrationState s)
        => new
        {
            s.Step,
            s.Status,
            s.Detail,
            detailCode = s.DetailCode,
            detailParams = s.DetailParams,
            detailParts = s.DetailParts ?? Array.Empty<CodedPart>(),
            updatedAt = s.UpdatedAt,
        };
}

/// <summary>The timestamp source for settings rows: the current UTC time in round-trip form.</summary>
internal static class SettingsClock
{
    /// <summary>Now, formatted with the invariant culture's round-trip pattern.</summary>
    public static string Now() => DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
}
