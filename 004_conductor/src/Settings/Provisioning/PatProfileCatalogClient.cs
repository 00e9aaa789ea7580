/*
 * Fetches the gateway's PAT profile list from "identity/pat/profiles" and unwraps the envelope
 * response with GetEnvelopeAsync.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Clients;

namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>Gateway PAT katalogu — envelope yanıtını açar.</summary>
public sealed class PatProfileCatalogClient : IPatProfileCatalogClient
{
    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient client;
    public PatProfileCatalogClient(HttpClient http) => client = http;

    public async Task<IReadOnlyList<IdentityPatProfile>> ListProfilesAsync(CancellationToken cancellationToken) =>
        await client.GetEnvelopeAsync<List<IdentityPatProfile>>("identity/pat/profiles", Json, "identity pat profiles", cancellationToken);
}
