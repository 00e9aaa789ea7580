/*
 * Stores probe campaigns in the ProbeCampaigns table. ToRow converts a record into CampaignRow
 * text: the status becomes a slug, steps and reason details become JSON, and timestamps become UTC
 * round-trip strings. ToRecord reverses each conversion. Upsert writes whole records, while
 * TryTransition changes a campaign only if its stored status still equals an expected one. Listing
 * pages newest first, and the arm filter runs inside SQLite using its JSON functions. Each method
 * opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Persistence;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.TextCatalog;
using Dapper;

namespace PriroTec.Conductor.Probes;

/// <summary>Dapper-backed <see cref="IProbeCampaignStore"/> over the shared SQLite database.</summary>
public sealed class SqliteProbeCampaignStore : SqliteRepositoryBase, IProbeCampaignStore
{
    /// <summary>
    /// One set of options serves every JSON column, so stored and read shapes stay consistent.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Dapper maps these names onto CampaignRow properties, so they must match.
    /// </summary>
    private const string Columns =
        "Id, ModelKey, CriterionVersion, SamplingDeclared, Setup, Status, Steps, " +
        "StatusReason, CreatedAt, UpdatedAt, StatusReasonCode, StatusReasonParams, StatusReasonParts, DiskSampling";

    /// <summary>
    /// On conflict, only Status, Steps, UpdatedAt and the reason columns change. ModelKey,
    /// CriterionVersion, SamplingDeclared, Setup, CreatedAt and DiskSampling keep the values from
    /// the first insert.
    /// </summary>
    private const string UpsertSql = """
        INSERT INTO ProbeCampaigns (Id, ModelKey, CriterionVersion, SamplingDeclared, Setup, Status, Steps, StatusReason, CreatedAt, UpdatedAt, StatusReasonCode, StatusReasonParams, StatusReasonParts, DiskSampling)
        VALUES (@Id, @ModelKey, @CriterionVersion, @SamplingDeclared, @Setup, @Status, @Steps,
                @StatusReason, @CreatedAt, @UpdatedAt, @StatusReasonCode, @StatusReasonParams, @StatusReasonParts,
                @DiskSampling)
        ON CONFLICT(Id) DO UPDATE SET
            Status=@Status, Steps=@Steps, StatusReason=@StatusReason, UpdatedAt=@UpdatedAt,
            StatusReasonCode=@StatusReasonCode, StatusReasonParams=@StatusReasonParams, StatusReasonParts=@StatusReasonParts;
        """;

    private const string TransitionSql = """
        UPDATE ProbeCampaigns SET Status=@Status, Steps=@Steps, StatusReason=@StatusReason, UpdatedAt=@UpdatedAt,
            StatusReasonCode=@StatusReasonCode, StatusReasonParams=@StatusReasonParams, StatusReasonParts=@StatusReasonParts
        WHERE Id=@Id AND Status=@Expected;
        """;

    public SqliteProbeCampaignStore(IDbConnectionFactory factory) : base(factory) { }

    public void Upsert(ProbeCampaignRecord campaign)
    {
        using var conn = Open();
        conn.Execute(UpsertSql, ToRow(campaign));
    }

    /// <summary>
    /// Returns true only when exactly one row changed. Expected goes through the same slug mapping
    /// as the stored Status, so the comparison is like for like.
    /// </summary>
    public bool TryTransition(ProbeCampaignRecord campaign, CampaignStatus expected)
    {
        var row = ToRow(campaign);
        using var conn = Open();
        return conn.Execute(TransitionSql, new
        {
            row.Id,
            row.Status,
            row.Steps,
            row.StatusReason,
            row.UpdatedAt,
            Expected = ToSlug(expected),
            row.StatusReasonCode,
            row.StatusReasonParams,
            row.StatusReasonParts,
        }) == 1;
    }

    /// <summary>
    /// An unknown id returns null.
    /// </summary>
    public ProbeCampaignRecord? Get(string id)
    {
        using var conn = Open();
        var row = conn.QuerySingleOrDefault<CampaignRow>(
            $"SELECT {Columns} FROM ProbeCampaigns WHERE Id = @Id;", new { Id = id });
        return row is null ? null : ToRecord(row);
    }

    /// <summary>
    /// CreatedAt is uniform UTC "O" text, so sorting the text gives newest first. The second page
    /// of 20 uses limit 20 and offset 20.
    /// </summary>
    public IReadOnlyList<ProbeCampaignRecord> ListRecent(int limit = 20, int offset = 0)
    {
        using var conn = Open();
        return conn.Query<CampaignRow>(
                $"SELECT {Columns} FROM ProbeCampaigns ORDER BY CreatedAt DESC LIMIT @Limit OFFSET @Offset;",
                new { Limit = limit, Offset = offset })
            .Select(ToRecord).ToList();
    }

    public IReadOnlyList<ProbeCampaignRecord> ListByModel(string modelKey, int limit = 20, int offset = 0)
    {
        using var conn = Open();
        return conn.Query<CampaignRow>(
                $"SELECT {Columns} FROM ProbeCampaigns WHERE ModelKey = @ModelKey ORDER BY CreatedAt DESC LIMIT @Limit OFFSET @Offset;",
                new { ModelKey = modelKey, Limit = limit, Offset = offset })
            .Select(ToRecord).ToList();
    }

    /// <summary>
    /// Uses the same blank-means-all rule as List in the profile store. The filtered count matches
    /// the rows ListByModel can page through.
    /// </summary>
    public int Count(string? modelKey = null)
    {
        using var conn = Open();
        return string.IsNullOrWhiteSpace(modelKey)
            ? conn.ExecuteScalar<int>("SELECT COUNT(*) FROM ProbeCampaigns;")
            : conn.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM ProbeCampaigns WHERE ModelKey = @ModelKey;", new { ModelKey = modelKey });
    }

    // Filtered in SQL rather than by loading every campaign and scanning its arms;
    // the page query and its total count share the same WHERE.
    private const string ArmWhere = """
        (@ModelKey IS NULL OR ModelKey = @ModelKey)
        AND (CASE WHEN json_valid(Setup) AND json_type(Setup, '$.arms') = 'array'
                       AND json_array_length(Setup, '$.arms') > 0
                  THEN EXISTS (SELECT 1 FROM json_each(Setup, '$.arms') je WHERE lower(je.value) = @Arm)
                  ELSE @ArmInDefault END)
        """;

    /// <summary>
    /// A campaign matches if Setup is valid JSON with a non-empty "arms" array containing the arm,
    /// compared in lower case. Otherwise it counts as running the default arms, so it matches only
    /// when the arm is in CampaignArms.Default. For example, Setup "{}" matches every default arm
    /// and no other arm.
    /// </summary>
    public IReadOnlyList<ProbeCampaignRecord> ListByArm(string modelKey, string arm, int limit = 20, int offset = 0)
    {
        using var conn = Open();
        return conn.Query<CampaignRow>(
                $"SELECT {Columns} FROM ProbeCampaigns WHERE {ArmWhere} ORDER BY CreatedAt DESC LIMIT @Limit OFFSET @Offset;",
                ArmArgs(modelKey, arm, limit, offset))
            .Select(ToRecord).ToList();
    }

    /// <summary>
    /// Shares ArmWhere with ListByArm, so the count equals the number of pageable rows. The zero
    /// limit and offset are not referenced by this query.
    /// </summary>
    public int CountByArm(string modelKey, string arm)
    {
        using var conn = Open();
        return conn.ExecuteScalar<int>(
            $"SELECT COUNT(*) FROM ProbeCampaigns WHERE {ArmWhere};",
            ArmArgs(modelKey, arm, 0, 0));
    }

    /// <summary>
    /// A blank modelKey becomes SQL NULL, so the IS NULL branch accepts every model. ArmInDefault
    /// is 1 or 0 so the CASE's ELSE branch yields a truth value. Arm is lowered to match
    /// lower(je.value).
    /// </summary>
    private static object ArmArgs(string modelKey, string arm, int limit, int offset) => new
    {
        ModelKey = string.IsNullOrWhiteSpace(modelKey) ? null : modelKey,
        Arm = arm.ToLowerInvariant(),
        ArmInDefault = CampaignArms.Default.Contains(arm, StringComparer.OrdinalIgnoreCase) ? 1 : 0,
        Limit = limit,
        Offset = offset,
    };

    /// <summary>
    /// The literal slugs must match what CampaignStatusSlugs produces for non-terminal statuses.
    /// Results come oldest first.
    /// </summary>
    public IReadOnlyList<ProbeCampaignRecord> ListNonTerminal()
    {
        using var conn = Open();
        return conn.Query<CampaignRow>(
                $"SELECT {Columns} FROM ProbeCampaigns\nWHERE Status IN ('running', 'awaiting-operator')\nORDER BY CreatedAt;")
            .Select(ToRecord).ToList();
    }

    /// <summary>
    /// Both directions go through CampaignStatusSlugs, so a status that is written always parses
    /// back.
    /// </summary>
    private static string ToSlug(CampaignStatus status) => CampaignStatusSlugs.ToSlug(status);
    private static CampaignStatus ParseStatus(string value) => CampaignStatusSlugs.Parse(value);

    /// <summary>
    /// SetupJson is stored verbatim. Absent reason details and disk sampling are stored as NULL,
    /// not the JSON text null.
    /// </summary>
    private static CampaignRow ToRow(ProbeCampaignRecord c) => new()
    {
        Id = c.Id,
        ModelKey = c.ModelKey,
        CriterionVersion = c.CriterionVersion,
        SamplingDeclared = c.SamplingDeclared,
        Setup = c.SetupJson,
        Status = ToSlug(c.Status),
        Steps = JsonSerializer.Serialize(c.Steps, Json),
        StatusReason = c.StatusReason,
        CreatedAt = Format(c.CreatedAt),
        UpdatedAt = Format(c.UpdatedAt),
        StatusReasonCode = c.StatusReasonCode,
        StatusReasonParams = c.StatusReasonParams is null
            ? null : JsonSerializer.Serialize(c.StatusReasonParams, Json),
        StatusReasonParts = c.StatusReasonParts is null
            ? null : JsonSerializer.Serialize(c.StatusReasonParts, Json),
        DiskSampling = c.DiskSampling is null ? null : JsonSerializer.Serialize(c.DiskSampling, Json),
    };

    /// <summary>
    /// If Steps deserializes to null, for example from stored JSON null, it becomes an empty list.
    /// Blank optional columns become null.
    /// </summary>
    private static ProbeCampaignRecord ToRecord(CampaignRow r) => new(
        r.Id,
        r.ModelKey,
        r.CriterionVersion,
        r.SamplingDeclared,
        r.Setup,
        ParseStatus(r.Status),
        JsonSerializer.Deserialize<List<CampaignStep>>(r.Steps, Json) ?? new List<CampaignStep>(),
        r.StatusReason,
        Parse(r.CreatedAt),
        Parse(r.UpdatedAt))
    {
        StatusReasonCode = r.StatusReasonCode,
        StatusReasonParams = string.IsNullOrWhiteSpace(r.StatusReasonParams)
            ? null : JsonSerializer.Deserialize<Dictionary<string, object?>>(r.StatusReasonParams, Json),
        StatusReasonParts = string.IsNullOrWhiteSpace(r.StatusReasonParts)
            ? null : JsonSerializer.Deserialize<List<CodedPart>>(r.StatusReasonParts, Json),
        DiskSampling = string.IsNullOrWhiteSpace(r.DiskSampling)
            ? null : JsonSerializer.Deserialize<DiskSamplingSummary>(r.DiskSampling, Json),
    };

    /// <summary>
    /// UTC "O" text keeps the ORDER BY CreatedAt clauses chronological.
    /// </summary>
    private static string Format(System.DateTimeOffset t) => t.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
    private static System.DateTimeOffset Parse(string value) => System.DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Setup and Steps default to empty JSON object and array text, so a row constructed without
    /// them still parses in ToRecord.
    /// </summary>
    private sealed class CampaignRow
    {
        public string Id { get; init; } = "";
        public string ModelKey { get; init; } = "";
        public string CriterionVersion { get; init; } = "";
        public string? SamplingDeclared { get; init; }
        public string Setup { get; init; } = "{}";
        public string Status { get; init; } = "";
        public string Steps { get; init; } = "[]";
        public string? StatusReason { get; init; }
        public string CreatedAt { get; init; } = "";
        public string UpdatedAt { get; init; } = "";
        public string? StatusReasonCode { get; init; }
        public string? StatusReasonParams { get; init; }
        public string? StatusReasonParts { get; init; }
        public string? DiskSampling { get; init; }
    }
}
