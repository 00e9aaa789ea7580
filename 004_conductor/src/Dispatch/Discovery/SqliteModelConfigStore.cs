/*
 * Keeps one ModelConfig row per runner, storing the model list and the discovery reason parameters
 * as JSON text and timestamps as round-trip ISO strings. A read that finds no row falls back to an
 * empty RunnerModelConfig. Curation and discovery merge each read the row, change it in memory and
 * write it back through the same upsert, all on one connection and transaction. ToConfig and
 * Upsert are the two halves of the row mapping and must change together.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PriroTec.Conductor.Persistence;
using Dapper;

namespace PriroTec.Conductor.Dispatch.Discovery;

/// <summary>
/// Model configuration repository persisted in SQLite (<c>ModelConfig</c>) as a row per runner whose
/// <c>Models</c> column carries the model list as JSON; discovery status fields are stored
/// separately (ISO dates in round-trip format). Reads are fail-safe (no row → empty config);
/// curation and discovery merge apply inside a transaction.
/// </summary>
public sealed class SqliteModelConfigStore : SqliteRepositoryBase, IModelConfigStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Insert-or-update keyed on Runner, which SQLite requires to be unique or primary. On conflict
    /// every column is overwritten, so callers must pass the full config rather than a partial one.
    /// </summary>
    private const string UpsertSql = """
        INSERT INTO ModelConfig (Runner, Models, UpdatedAt, LastDiscoveryAt, DiscoveryStatus,
            DiscoveryReason, DiscoveryReasonCode, DiscoveryReasonParams)
        VALUES (@Runner, @Models, @UpdatedAt, @LastDiscoveryAt, @DiscoveryStatus,
            @DiscoveryReason, @DiscoveryReasonCode, @DiscoveryReasonParams)
        ON CONFLICT(Runner) DO UPDATE SET
            Models=@Models, UpdatedAt=@UpdatedAt, LastDiscoveryAt=@LastDiscoveryAt, DiscoveryStatus=@DiscoveryStatus,
            DiscoveryReason=@DiscoveryReason, DiscoveryReasonCode=@DiscoveryReasonCode,
            DiscoveryReasonParams=@DiscoveryReasonParams;
        """;

    private const string SelectByRunnerSql = """
        SELECT Runner, Models, UpdatedAt, LastDiscoveryAt, DiscoveryStatus,
            DiscoveryReason, DiscoveryReasonCode, DiscoveryReasonParams
        FROM ModelConfig WHERE Runner=@Runner;
        """;

    private sealed class ConfigRow
    {
        public string Runner { get; init; } = "";
        public string Models { get; init; } = "";
        public string? UpdatedAt { get; init; }
        public string? LastDiscoveryAt { get; init; }
        public string? DiscoveryStatus { get; init; }
        public string? DiscoveryReason { get; init; }
        public string? DiscoveryReasonCode { get; init; }
        public string? DiscoveryReasonParams { get; init; }
    }

    public SqliteModelConfigStore(IDbConnectionFactory factory) : base(factory) { }

    /// <summary>
    /// Never returns null: an unknown runner gets a fresh default config, and that default is not
    /// written back.
    /// </summary>
    public RunnerModelConfig Get(string runner) => ReadByRunner(runner) ?? new RunnerModelConfig();

    public RunnerModelConfig UpdateCuration(string runner, IReadOnlyList<ModelCurationUpdate> updates) =>
        InTransaction((conn, tx) =>
        {
            var cfg = ReadByRunner(conn, tx, runner) ?? new RunnerModelConfig();
            // Lookup ignores case, so an update for "GPT-4" hits a stored "gpt-4". ToDictionary
            // throws if two stored ids differ only by case. Updates whose id is not stored are
            // skipped and create no entry.
            var byId = cfg.Models.ToDictionary(m => m.Id, StringComparer.OrdinalIgnoreCase);
            foreach (var update in updates)
            {
                if (!byId.TryGetValue(update.Id, out var model)) continue;
                model.Enabled = update.Enabled;
                model.Order = update.Order;
                // UseMeasuredEnvelope changes only when the update carries a value. Enabled and
                // Order are always overwritten.
                if (update.UseMeasuredEnvelope is { } useMeasuredEnvelope)
                    model.UseMeasuredEnvelope = useMeasuredEnvelope;
            }
            // Re-sorts by Order and breaks ties by id, ignoring case. For example, b(2), C(1),
            // a(1) becomes a, C, b.
            cfg.Models = cfg.Models.OrderBy(m => m.Order).ThenBy(m => m.Id, StringComparer.OrdinalIgnoreCase).ToList();
            cfg.UpdatedAt = DateTime.UtcNow;
            Upsert(conn, tx, runner, cfg);
            return cfg;
        });

    public DiscoveryResult MergeDiscovered(string runner, DiscoveryOutcome discovered, bool pruneMissing = false) =>
        InTransaction((conn, tx) =>
        {
            var cfg = ReadByRunner(conn, tx, runner) ?? new RunnerModelConfig();
            // cfg is upserted after ApplyDiscovery, so whatever state cfg holds afterwards is what
            // gets stored. The returned value is the merge result, not the config.
            var result = ModelMerge.ApplyDiscovery(cfg, discovered, DateTime.UtcNow, pruneMissing);
            Upsert(conn, tx, runner, cfg);
            return result;
        });

    private RunnerModelConfig? ReadByRunner(string runner)
    {
        // This read opens and disposes its own connection. The transactional paths call the static
        // overload with their connection and transaction instead.
        using var conn = Open();
        return ReadByRunner(conn, tx: null, runner);
    }

    private static RunnerModelConfig? ReadByRunner(IDbConnection conn, IDbTransaction? tx, string runner)
    {
        var row = conn.QuerySingleOrDefault<ConfigRow>(SelectByRunnerSql, new { Runner = runner }, tx);
        return row is null ? null : ToConfig(row);
    }

    /// <summary>
    /// Null reason params are stored as NULL, and ToConfig reads NULL or empty text back as null.
    /// </summary>
    internal static void Upsert(IDbConnection db, IDbTransaction? tx, string runner, RunnerModelConfig config) =>
        db.Execute(UpsertSql, new
        {
            Runner = runner,
            Models = JsonSerializer.Serialize(config.Models, Json),
            UpdatedAt = ToIso(config.UpdatedAt),
            LastDiscoveryAt = ToIso(config.LastDiscoveryAt),
            config.DiscoveryStatus,
            config.DiscoveryReason,
            config.DiscoveryReasonCode,
            DiscoveryReasonParams = config.DiscoveryReasonParams is null
                ? null
                : JsonSerializer.Serialize(config.DiscoveryReasonParams, Json),
        }, tx);

    private static RunnerModelConfig ToConfig(ConfigRow row) => new()
    {
        Models = JsonSerializer.Deserialize<List<ModelEntry>>(row.Models, Json) ?? [],
        UpdatedAt = FromIso(row.UpdatedAt),
        LastDiscoveryAt = FromIso(row.LastDiscoveryAt),
        DiscoveryStatus = row.DiscoveryStatus,
        DiscoveryReason = row.DiscoveryReason,
        DiscoveryReasonCode = row.DiscoveryReasonCode,
        DiscoveryReasonParams = string.IsNullOrEmpty(row.DiscoveryReasonParams)
            ? null
            : JsonSerializer.Deserialize<Dictionary<string, object?>>(row.DiscoveryReasonParams, Json),
    };

    /// <summary>
    /// The "o" format keeps full precision and Kind: a UTC value ends in 'Z', and an Unspecified
    /// one carries no offset.
    /// </summary>
    private static string? ToIso(DateTime? value) => value?.ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind restores Kind from the text, so a 'Z' value comes back as Utc instead of being
    /// converted to local time.
    /// </summary>
    private static DateTime? FromIso(string? value) =>
        string.IsNullOrEmpty(value)
            ? null
            : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
