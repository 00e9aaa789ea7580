/*
 * Builds a relative URL for each catalog lookup and hands it to GetEnvelopeAsync with shared
 * Web-default serializer options and a short label naming the call. Profile resolution always
 * sends role and model tier. Work type, scope and stack join the query only when they are
 * non-blank.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>
/// Catalyst <c>agent-config</c> profil okuma istemcisi: rol/tip/kapsam/stack/düzey
/// boyutlarıyla çözümleme, tüm profiller ve altkonu kataloğu. Yollar HttpClient BaseAddress'e
/// göredir.
/// </summary>
public sealed class CatalogClient(HttpClient http) : ICatalogClient
{
    /// <summary>
    /// Web defaults read camelCase property names and match them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public const string SubjectItemsPath = "phase-templates/subject-items";

    public async Task<ResolvedProfileResult> ResolveProfileAsync(
        ProfileSelector selector, CancellationToken cancellationToken = default)
    {
        // Each value is percent-escaped, so a role of "qa lead" goes out as role=qa%20lead, and an
        // '&' or '=' inside a value cannot split the query.
        var criteria = new List<string> { "role=" + Uri.EscapeDataString(selector.Role) };
        if (!string.IsNullOrWhiteSpace(selector.WorkType)) criteria.Add("workType=" + Uri.EscapeDataString(selector.WorkType));
        if (!string.IsNullOrWhiteSpace(selector.Scope)) criteria.Add("scope=" + Uri.EscapeDataString(selector.Scope));
        if (!string.IsNullOrWhiteSpace(selector.Stack)) criteria.Add("stack=" + Uri.EscapeDataString(selector.Stack));
        // Model tier is appended unconditionally, after the optional criteria, so an empty tier
        // still produces "modelTier=" with no value.
        criteria.Add("modelTier=" + Uri.EscapeDataString(selector.ModelTier));
        var url = $"agent-config/profiles/resolve?{string.Join("&", criteria)}";
        return await http.GetEnvelopeAsync<ResolvedProfileResult>(url, Json, "catalog resolve", cancellationToken);
    }

    public async Task<AgentProfileListResult> ListProfilesAsync(CancellationToken cancellationToken = default) =>
        await http.GetEnvelopeAsync<AgentProfileListResult>(
            "agent-config/profiles", Json, "catalog profiles", cancellationToken);

    public async Task<SubjectItemListResult> ListSubjectItemsAsync(CancellationToken cancellationToken = default) =>
        await http.GetEnvelopeAsync<SubjectItemListResult>(
            SubjectItemsPath, Json, "catalog subject items", cancellationToken);
}
