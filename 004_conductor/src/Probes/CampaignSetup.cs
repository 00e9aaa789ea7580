/*
 * Parses a campaign's JSON setup into an immutable record and resolves each arm's budget and
 * canary cases from it. Read returns an empty setup for blank or malformed input. BudgetOf and
 * CanaryCasesOf check the arm's Budgets entry first and fall back to the top-level values only for
 * the "review" arm.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Probes;

public sealed record CampaignSetup
{
    /// <summary>
    /// Web defaults match property names case-insensitively in camelCase, so only the snake_case
    /// names need JsonPropertyName attributes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string? RepoRoot { get; init; }
    public string? BaseUrl { get; init; }
    public long? ContextLength { get; init; }
    public long? DeclaredContext { get; init; }
    public long? MaxOutput { get; init; }
    public IReadOnlyList<string>? CanaryCases { get; init; }

    [JsonPropertyName("arms")]
    public IReadOnlyList<string>? Arms { get; init; }

    public IReadOnlyDictionary<string, CampaignArmBudget>? Budgets { get; init; }

    [JsonPropertyName("canary_only")]
    public bool CanaryOnly { get; init; }

    [JsonPropertyName("fixture_versions")]
    public IReadOnlyDictionary<string, string>? FixtureVersions { get; init; }

    public string? FixtureVersionOf(string arm)
        => FixtureVersions is not null && FixtureVersions.TryGetValue(arm, out var v) ? v : null;

    public static CampaignSetup Read(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new CampaignSetup();
        }

        try
        {
            return JsonSerializer.Deserialize<CampaignSetup>(json, Json) ?? new CampaignSetup();
        }
        catch (JsonException)
        {
            // Malformed JSON yields the same empty setup as blank input, so callers cannot tell
            // the two apart.
            return new CampaignSetup();
        }
    }

    public CampaignArmBudget BudgetOf(string arm)
    {
        if (Budgets is not null && Budgets.TryGetValue(arm, out var b))
        {
            return b;
        }

        // Any arm other than "review" without an entry gets an all-null budget, so an arm "fast"
        // ignores the top-level ContextLength.
        return arm == "review"
            ? new CampaignArmBudget
            {
                ContextLength = ContextLength,
                DeclaredContext = DeclaredContext,
                MaxOutput = MaxOutput,
            }
            : new CampaignArmBudget();
    }

    public IReadOnlyList<string>? CanaryCasesOf(string arm)
    {
        // An entry whose CanaryCases is null or empty falls through to the fallback, whereas
        // BudgetOf returns any matching entry.
        if (Budgets is not null
            && Budgets.TryGetValue(arm, out var b)
            && b.CanaryCases is { Count: > 0 } arm_cases)
        {
            return arm_cases;
        }

        return arm == "review" ? CanaryCases : null;
    }
}

public sealed record CampaignArmBudget
{
    public long? ContextLength { get; init; }
    public long? DeclaredContext { get; init; }
    public long? MaxOutput { get; init; }
    public IReadOnlyList<string>? CanaryCases { get; init; }
}
