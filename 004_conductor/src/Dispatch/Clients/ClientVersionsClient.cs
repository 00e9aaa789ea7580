/*
 * Reads the minimum Conductor and profile-sync versions from the gateway and parses the two wire
 * strings into Version values. It refuses to call when no base address is set. A malformed version
 * surfaces as a JsonException naming the field, the same exception type as an unreadable response
 * body.
 */
using System.Text.Json;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>
/// Gateway'in bildirdigi asgari istemci surumleri: Conductor'un kendisi ve profil senkronizasyonu icin.
/// </summary>
public sealed record SupportedClientVersions(Version ConductorMinimum, Version ProfileSyncMinimum);

public sealed class ClientVersionsClient(HttpClient http) : IClientVersionsClient
{
    public const string ApiBaseUnsetCode = "client.versions.api.base.unset";
    /// <summary>
    /// Versions arrive as plain strings and become Version values only in Parse.
    /// </summary>
    private sealed record Wire(string ConductorMinimum, string ProfileSyncMinimum);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<SupportedClientVersions> GetAsync(CancellationToken cancellationToken = default)
    {
        if (http.BaseAddress is null)
            throw ConductorException.Instrument(ApiBaseUnsetCode,
                "gateway koku ayarli degil; desteklenen surum siniri okunamadi.");

        var wire = await http.GetEnvelopeAsync<Wire>("agent-ops/client-versions", Json, "GET client-versions", cancellationToken);
        return new SupportedClientVersions(Parse(wire.ConductorMinimum, "conductorMinimum"),
                                           Parse(wire.ProfileSyncMinimum, "profileSyncMinimum"));
    }

    /// <summary>
    /// Surum metnini cozer; gecerli bir surum degilse <see cref="JsonException"/> atar.
    /// </summary>
    private static System.Version Parse(string? text, string field)
    {
        // TryParse also fails on null, so a missing field reaches the same exception. For example,
        // "1.4" parses, but "1" fails because Version needs at least major and minor parts.
        if (!System.Version.TryParse(text, out var value))
            throw new JsonException($"client-versions yanitinda '{field}' surum degil: '{text}'");
        return value;
    }
}
