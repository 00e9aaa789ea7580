/*
 * Stores probe-run records in a SQLite ProbeRuns table and reads them back. Every write goes
 * through Upsert. ToRow flattens a record into a RunRow of strings and numbers: the status in
 * lower case, the plan as a slug, times as UTC round-trip text and collections as JSON. UpsertSql
 * then inserts that row or overwrites the existing one with the same Id. Every read runs a SELECT
 * built from the shared Columns list, so Dapper fills RunRow by column name, and ToRecord turns
 * each row back into a record. Each public method opens its own connection through Open and
 * disposes it before returning.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PriroTec.Conductor.Persistence;
using Dapper;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// SQLite-backed <see cref="IProbeRunStore"/>. Each record maps to one ProbeRuns
/// row through <see cref="RunRow"/>; list- and map-valued fields are stored as JSON text.
/// </summary>
public sealed class SqliteProbeRunStore : SqliteRepositoryBase, IProbeRunStore
{
    /// <summary>
    /// Web defaults write camelCase names and match names case-insensitively on read; ToRow and
    /// ToRecord must both use these options so JSON columns round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public SqliteProbeRunStore(IDbConnectionFactory factory) : base(factory) { }

    /// <summary>
    /// Insert and Update both upsert, so inserting an existing Id overwrites that row instead of
    /// failing.
    /// </summary>
    public void Insert(ProbeRunRecord run) => Upsert(run);

    /// <summary>
    /// Updating an Id that has no row creates the row rather than reporting a miss.
    /// </summary>
    public void Update(ProbeRunRecord run) => Upsert(run);

    public ProbeRunRecord? Get(string id)
    {
        using var conn = Open();
        // QuerySingleOrDefault yields null when no row matches and throws if more than one does;
        // Id is the ON CONFLICT target, so at most one row is expected.
        var row = conn.QuerySingleOrDefault<RunRow>(SelectByIdSql, new { Id = id });
        return row is null ? null : ToRecord(row);
    }

    // IFNULL(Kind,'axis'): rows with Kind NULL are axis probes. Binding the
    // @Kind param (not string-concat) keeps SQL injection-free; the NULL check
    // bypasses the filter for unfiltered calls.
    public IReadOnlyList<ProbeRunRecord> ListByModel(string modelKey, int limit = 20, int offset = 0, string? kind = null)
    {
        using var conn = Open();
        // Paging is plain LIMIT/OFFSET over newest-first rows, so limit 20 with offset 40 returns
        // the third page.
        return conn.Query<RunRow>(SelectByModelSql, new { ModelKey = modelKey, Limit = limit, Offset = offset, Kind = kind })
            .Select(ToRecord).ToList();
    }

    public IReadOnlyList<ProbeRunRecord> ListBySweep(string sweepId)
    {
        using var conn = Open();
        // Sweep members come back oldest first with no paging, unlike the other lists.
        return conn.Query<RunRow>(SelectBySweepSql, new { SweepId = sweepId }).Select(ToRecord).ToList();
    }

    public IReadOnlyList<ProbeRunRecord> ListRecent(int limit = 20, int offset = 0, string? kind = null)
    {
        using var conn = Open();
        // Same paging and kind filter as ListByModel, but across every model.
        return conn.Query<RunRow>(SelectRecentSql, new { Limit = limit, Offset = offset, Kind = kind })
            .Select(ToRecord).ToList();
    }

    public int Count(string? modelKey = null, string? kind = null)
    {
        using var conn = Open();
        // A null, empty or whitespace modelKey counts all models; otherwise the model must match
        // exactly, and the kind filter applies in both branches, matching the list queries.
        return string.IsNullOrWhiteSpace(modelKey)
            ? conn.ExecuteScalar<int>(CountAllSql, new { Kind = kind })
            : conn.ExecuteScalar<int>(CountByModelSql, new { ModelKey = modelKey, Kind = kind });
    }
    public IReadOnlyList<ProbeRunRecord> ListNonTerminal()
    {
        using var conn = Open();
        // No limit is applied; every queued or running run is loaded, oldest first.
        return conn.Query<RunRow>(SelectNonTerminalSql).Select(ToRecord).ToList();
    }

    public IReadOnlyList<ProbeRunRecord> ListByArmAxes(string? modelKey, IReadOnlyCollection<string> axes, int limit = 20, int offset = 0)
    {
        // With no axes the query could never match, so an empty list is returned without opening a
        // connection.
        if (axes.Count == 0) return Array.Empty<ProbeRunRecord>();
        using var conn = Open();
        return conn.Query<RunRow>(SelectByArmSql, new
        {
            ModelKey = string.IsNullOrWhiteSpace(modelKey) ? null : modelKey,
            Axes = axes.ToArray(),
            Limit = limit,
            Offset = offset
        }).Select(ToRecord).ToList();
    }

    public int CountByArmAxes(string? modelKey, IReadOnlyCollection<string> axes)
    {
        // Mirrors the empty-axes short-circuit in ListByArmAxes so the count agrees with the list.
        if (axes.Count == 0) return 0;
        using var conn = Open();
        return conn.ExecuteScalar<int>(CountByArmSql, new
        {
            ModelKey = string.IsNullOrWhiteSpace(modelKey) ? null : modelKey,
            Axes = axes.ToArray()
        });
    }
    private void Upsert(ProbeRunRecord r)
    {
        using var conn = Open();
        // Dapper binds each RunRow property to the @-parameter of the same name in UpsertSql.
        conn.Execute(UpsertSql, ToRow(r));
    }

    /// <summary>
    /// Enum names are lower-cased, so Running is stored as "running", which SelectNonTerminalSql
    /// depends on. Axes is always serialized, so an empty array becomes "[]". A null or empty Cases
    /// list becomes a NULL column, and a null CompletedAt, ErrorParams or WarningParts stays NULL.
    /// </summary>
    private static RunRow ToRow(ProbeRunRecord r) => new()
    {
        Id = r.Id,
        ModelKey = r.ModelKey,
        Status = r.Status.ToString().ToLowerInvariant(),
        PlanType = ToPlanSlug(r.PlanType),
        Axes = JsonSerializer.Serialize(r.Axes, Json),
        RepoRoot = r.RepoRoot,
        BaseUrl = r.BaseUrl,
        OutcomeSummary = r.OutcomeSummaryJson,
        InputProvenance = r.InputProvenanceJson,
        EffectiveLoadConfig = r.EffectiveLoadConfigJson,
        DiskLoadConfig = r.DiskLoadConfigJson,
        AxisResults = r.AxisResultsJson,
        Warnings = r.WarningsJson,
        EvidencePaths = r.EvidencePathsJson,
        Reasoning = r.Reasoning,
        DispatchTopology = r.DispatchTopology,
        ContextLength = r.ContextLength,
        DeclaredContext = r.DeclaredContextTokens,
        MaxOutput = r.MaxOutputTokens,
        SamplingDeclared = r.SamplingDeclared,
        Cases = r.Cases is { Count: > 0 } ? JsonSerializer.Serialize(r.Cases, Json) : null,
        Kind = r.Kind,
        SearchTop = r.SearchTop,
        SweepId = r.SweepId,
        Repeats = r.Repeats,
        RequestTimeoutSeconds = r.RequestTimeoutSeconds,
        FixtureVersionId = r.FixtureVersionId,
        Error = r.Error,
        CreatedAt = Format(r.CreatedAt),
        UpdatedAt = Format(r.UpdatedAt),
        CompletedAt = r.CompletedAt is null ? null : Format(r.CompletedAt.Value),
        ErrorCode = r.ErrorCode,
        ErrorParams = r.ErrorParams is null ? null : JsonSerializer.Serialize(r.ErrorParams, Json),
        WarningParts = r.WarningParts is null ? null : JsonSerializer.Serialize(r.WarningParts, Json)
    };

    /// <summary>
    /// Reverses ToRow. A blank Axes column, or JSON null, reads as an empty array. A blank Cases
    /// column reads as null, so an empty Cases list written earlier comes back as null rather than
    /// empty. Kind passes through ProbeRunKinds.FromRow.
    /// </summary>
    private static ProbeRunRecord ToRecord(RunRow row) => new(
        Id: row.Id,
        ModelKey: row.ModelKey,
        Status: ParseStatus(row.Status),
        PlanType: ParsePlan(row.PlanType),
        Axes: !string.IsNullOrWhiteSpace(row.Axes)
            ? JsonSerializer.Deserialize<string[]>(row.Axes, Json) ?? Array.Empty<string>()
            : Array.Empty<string>(),
        RepoRoot: row.RepoRoot,
        BaseUrl: row.BaseUrl,
        OutcomeSummaryJson: row.OutcomeSummary,
        InputProvenanceJson: row.InputProvenance,
        EffectiveLoadConfigJson: row.EffectiveLoadConfig,
        DiskLoadConfigJson: row.DiskLoadConfig,
        AxisResultsJson: row.AxisResults,
        WarningsJson: row.Warnings,
        EvidencePathsJson: row.EvidencePaths,
        Error: row.Error,
        CreatedAt: ParseTime(row.CreatedAt),
        UpdatedAt: ParseTime(row.UpdatedAt),
        CompletedAt: !string.IsNullOrWhiteSpace(row.CompletedAt) ? ParseTime(row.CompletedAt) : null,
        Reasoning: row.Reasoning,
        DispatchTopology: row.DispatchTopology,
        ContextLength: row.ContextLength,
        DeclaredContextTokens: row.DeclaredContext,
        MaxOutputTokens: row.MaxOutput,
        SamplingDeclared: row.SamplingDeclared,
        Cases: string.IsNullOrWhiteSpace(row.Cases) ? null : JsonSerializer.Deserialize<string[]>(row.Cases, Json),
        Kind: ProbeRunKinds.FromRow(row.Kind),
        SearchTop: row.SearchTop,
        SweepId: row.SweepId,
        Repeats: row.Repeats,
        RequestTimeoutSeconds: row.RequestTimeoutSeconds)
    {
        // These four are set through initializers rather than constructor arguments; ErrorParams
        // values deserialized into object come back as JsonElement instances, not their original
        // types.
        ErrorCode = row.ErrorCode,
        ErrorParams = string.IsNullOrWhiteSpace(row.ErrorParams) ? null : JsonSerializer.Deserialize<Dictionary<string, object?>>(row.ErrorParams, Json),
        WarningParts = string.IsNullOrWhiteSpace(row.WarningParts) ? null : JsonSerializer.Deserialize<List<Errors.CodedPart>>(row.WarningParts, Json),
        FixtureVersionId = row.FixtureVersionId
    };

    /// <summary>
    /// Any enum value without a case here is stored as "custom_axes".
    /// </summary>
    private static string ToPlanSlug(ProbePlanType plan) => plan switch
    {
        ProbePlanType.NewCandidate => "new_candidate",
        ProbePlanType.EnvVerify => "env_verify",
        ProbePlanType.CustomAxes => "custom_axes",
        ProbePlanType.Screen => "screen",
        _ => "custom_axes"
    };

    /// <summary>
    /// Matching is case-sensitive; "custom_axes" and any unrecognised text both read as CustomAxes.
    /// </summary>
    private static ProbePlanType ParsePlan(string value) => value switch
    {
        "new_candidate" => ProbePlanType.NewCandidate,
        "env_verify" => ProbePlanType.EnvVerify,
        "screen" => ProbePlanType.Screen,
        _ => ProbePlanType.CustomAxes
    };

    /// <summary>
    /// Parsing ignores case; text that does not parse falls back to Queued, which also makes such a
    /// row appear in ListNonTerminal.
    /// </summary>
    private static ProbeRunStatus ParseStatus(string value)
        => Enum.TryParse<ProbeRunStatus>(value, true, out var s) ? s : ProbeRunStatus.Queued;

    /// <summary>
    /// Every time is converted to UTC and written in the fixed-width "O" form ending in "Z", so
    /// text order in ORDER BY CreatedAt equals time order.
    /// </summary>
    private static string Format(DateTimeOffset t)
        => t.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the trailing "Z", so the result has offset zero; the record's original
    /// offset is not kept, only the instant.
    /// </summary>
    private static DateTimeOffset ParseTime(string value)
        => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind);

    // Engine-owned INSERT / UPSERT. The upsert never updates Id/CreatedAt.
    private const string UpsertSql = """
INSERT INTO ProbeRuns (
    Id, ModelKey, Status, PlanType, Axes, RepoRoot, BaseUrl,
    OutcomeSummary, InputProvenance, EffectiveLoadConfig, DiskLoadConfig,
    AxisResults, Warnings, EvidencePaths, Reasoning, DispatchTopology,
       ContextLength, DeclaredContext, MaxOutput, SamplingDeclared, Cases, Kind, SearchTop,
       SweepId, Error, CreatedAt, UpdatedAt, CompletedAt, ErrorCode, ErrorParams, WarningParts,
       Repeats, RequestTimeoutSeconds, FixtureVersionId)
VALUES (
    @Id, @ModelKey, @Status, @PlanType, @Axes, @RepoRoot, @BaseUrl,
    @OutcomeSummary, @InputProvenance, @EffectiveLoadConfig, @DiskLoadConfig,
    @AxisResults, @Warnings, @EvidencePaths, @Reasoning, @DispatchTopology,
    @ContextLength, @DeclaredContext, @MaxOutput, @SamplingDeclared, @Cases, @Kind, @SearchTop,
    @SweepId, @Error, @CreatedAt, @UpdatedAt, @CompletedAt, @ErrorCode, @ErrorParams, @WarningParts,
    @Repeats, @RequestTimeoutSeconds, @FixtureVersionId)
ON CONFLICT(Id) DO UPDATE SET
    Status=@Status, PlanType=@PlanType, Axes=@Axes, RepoRoot=@RepoRoot, BaseUrl=@BaseUrl,
    OutcomeSummary=@OutcomeSummary, InputProvenance=@InputProvenance,
    EffectiveLoadConfig=@EffectiveLoadConfig, DiskLoadConfig=@DiskLoadConfig,
    AxisResults=@AxisResults, Warnings=@Warnings, EvidencePaths=@EvidencePaths,
    Reasoning=@Reasoning, DispatchTopology=@DispatchTopology, ContextLength=@ContextLength, DeclaredContext=@DeclaredContext,
    MaxOutput=@MaxOutput, SamplingDeclared=@SamplingDeclared, Cases=@Cases, Kind=@Kind,
    SearchTop=@SearchTop, SweepId=@SweepId, Repeats=@Repeats, RequestTimeoutSeconds=@RequestTimeoutSeconds,
    FixtureVersionId=@FixtureVersionId,
    Error=@Error, UpdatedAt=@UpdatedAt, CompletedAt=@CompletedAt,
    ErrorCode=@ErrorCode, ErrorParams=@ErrorParams, WarningParts=@WarningParts;
""";

    // Engine-managed read columns (record-mapped via RunRow).
    private const string Columns = """
Id, ModelKey, Status, PlanType, Axes, RepoRoot, BaseUrl,
       OutcomeSummary, InputProvenance, EffectiveLoadConfig, DiskLoadConfig,
       AxisResults, Warnings, EvidencePaths, Reasoning, DispatchTopology,
       ContextLength, DeclaredContext, MaxOutput, SamplingDeclared, Cases, Kind, SearchTop,
       SweepId, Error, CreatedAt, UpdatedAt, CompletedAt, ErrorCode, ErrorParams, WarningParts,
       Repeats, RequestTimeoutSeconds, FixtureVersionId
""";

    // Engine-managed filter, not caller-supplied — safe against injection.
    private const string KindFilter = "(@Kind IS NULL OR IFNULL(Kind, 'axis') = @Kind)";
    /// <summary>
    /// Single-row lookup used by Get.
    /// </summary>
    private const string SelectByIdSql = $"SELECT {Columns}\nFROM ProbeRuns WHERE Id = @Id;";
    private const string SelectByModelSql = $"SELECT {Columns}\nFROM ProbeRuns WHERE ModelKey = @ModelKey AND {KindFilter}\nORDER BY CreatedAt DESC LIMIT @Limit OFFSET @Offset;";
    /// <summary>
    /// Same ordering and paging as SelectByModelSql, with no model condition.
    /// </summary>
    private const string SelectRecentSql = $"SELECT {Columns}\nFROM ProbeRuns WHERE {KindFilter}\nORDER BY CreatedAt DESC LIMIT @Limit OFFSET @Offset;";
    /// <summary>
    /// Uses the same kind filter as SelectRecentSql, so the count equals the number of rows that
    /// paging can reach.
    /// </summary>
    private const string CountAllSql = $"SELECT COUNT(*) FROM ProbeRuns WHERE {KindFilter};";
    /// <summary>
    /// Matches SelectByModelSql's WHERE clause so page totals agree.
    /// </summary>
    private const string CountByModelSql = $"SELECT COUNT(*) FROM ProbeRuns WHERE ModelKey = @ModelKey AND {KindFilter};";
    /// <summary>
    /// No paging or limit; results are oldest first.
    /// </summary>
    internal const string SelectBySweepSql = $"SELECT {Columns}\nFROM ProbeRuns WHERE SweepId = @SweepId\nORDER BY CreatedAt;";

    /// <summary>
    /// The quoted literals must match the lower-case status text written by ToRow.
    /// </summary>
    internal const string SelectNonTerminalSql =
        $"SELECT {Columns}\nFROM ProbeRuns WHERE Status IN ('queued', 'running')\nORDER BY CreatedAt;";

    /// <summary>
    /// Only axis runs qualify, and a NULL Kind counts as axis. A run matches when any element of
    /// its Axes JSON array equals any requested axis, ignoring ASCII case; stored ["Ctx","Batch"]
    /// matches a request of ["ctx"].
    /// </summary>
    private const string ArmWhere =
        "(@ModelKey IS NULL OR ModelKey = @ModelKey)\n" +
        "AND IFNULL(Kind, 'axis') = 'axis'\n" +
        // json_each is SQLite-only.
        "AND EXISTS (SELECT 1 FROM json_each(ProbeRuns.Axes) je WHERE je.value COLLATE NOCASE IN @Axes)";

    /// <summary>
    /// EXISTS keeps one result row per run even when several of its axes match, so paging and
    /// counts stay consistent.
    /// </summary>
    private const string SelectByArmSql =
        $"SELECT {Columns} FROM ProbeRuns WHERE {ArmWhere}\nORDER BY CreatedAt DESC LIMIT @Limit OFFSET @Offset;";

    /// <summary>
    /// Shares ArmWhere with SelectByArmSql, so this count is the total for that paged list.
    /// </summary>
    private const string CountByArmSql = $"SELECT COUNT(*) FROM ProbeRuns WHERE {ArmWhere};";

    /// <summary>
    /// Flat row shape that Dapper fills by column name; its property names must match Columns and
    /// the UpsertSql parameters.
    /// </summary>
    private sealed class RunRow
    {
        public string Id { get; init; } = "";
        public string ModelKey { get; init; } = "";
        public string Status { get; init; } = "";
        public string PlanType { get; init; } = "";
        /// <summary>
        /// Defaults to an empty JSON array so ToRecord still parses a new instance.
        /// </summary>
        public string Axes { get; init; } = "[]";
        public string? RepoRoot { get; init; }
        public string? BaseUrl { get; init; }
        public string? OutcomeSummary { get; init; }
        public string? InputProvenance { get; init; }
        public string? EffectiveLoadConfig { get; init; }
        public string? DiskLoadConfig { get; init; }
        public string? AxisResults { get; init; }
        public string? Warnings { get; init; }
        public string? EvidencePaths { get; init; }
        public string? Reasoning { get; init; }
        public string? DispatchTopology { get; init; }
        /// <summary>
        /// Nullable long holds SQLite's 64-bit INTEGER values; NULL stays null.
        /// </summary>
        public long? ContextLength { get; init; }
        public long? DeclaredContext { get; init; }
        public long? MaxOutput { get; init; }
        public string? SamplingDeclared { get; init; }
        public string? Cases { get; init; }
        public string? Kind { get; init; }
        public long? SearchTop { get; init; }
        public string? SweepId { get; init; }
        public int? Repeats { get; init; }
        public int? RequestTimeoutSeconds { get; init; }
        public string? FixtureVersionId { get; init; }
        public string? Error { get; init; }
        /// <summary>
        /// Holds the "O"-format UTC text written by Format and read by ParseTime.
        /// </summary>
        public string CreatedAt { get; init; } = "";
        public string UpdatedAt { get; init; } = "";
        /// <summary>
        /// Blank or NULL means the run has not completed; ToRecord maps it to null.
        /// </summary>
        public string? CompletedAt { get; init; }
        public string? ErrorCode { get; init; }
        public string? ErrorParams { get; init; }
        public string? WarningParts { get; init; }
    }
}
