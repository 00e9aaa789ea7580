using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Clients;

namespace PriroTec.Pat.Lease;

/// <summary>Gateway yollari: POST identity/pat/lease {name,ttlSeconds} ve POST identity/pat/lease/revoke {keyId};
/// ikisi de parent PAT ile (Bearer) cagrilir, yanit {succeeded,result} zarfidir.</summary>
public sealed class PatLeaseClient(HttpClient http) : IPatLeaseClient
{
    public const string LeasePath = "identity/pat/lease";
    public const string RevokePath = "identity/pat/lease/revoke";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record RevokeResult(bool Revoked);

    public Task<PatLease> LeaseAsync(string parentPat, string name, int ttlSeconds, CancellationToken cancellationToken = default)
        => PostAsync<PatLease>(LeasePath, parentPat, new { name, ttlSeconds }, cancellationToken);

    public async Task<bool> RevokeAsync(string parentPat, string keyId, CancellationToken cancellationToken = default)
        => (await PostAsync<RevokeResult>(RevokePath, parentPat, new { keyId }, cancellationToken)).Revoked;

    private async Task<T> PostAsync<T>(string path, string parentPat, object body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, options: Json) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", parentPat);
        using var response = await http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        var envelope = await response.Content.ReadFromJsonAsync<ServiceResponseEnvelope<T>>(Json, ct);
        return envelope.Unwrap("POST " + path);
    }
}
