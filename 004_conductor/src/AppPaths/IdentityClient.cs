/*
 * Defines the project, app and module catalog shapes and a PAT validation result, then reads them
 * over HTTP. Each client call delegates to envelope helpers from the dispatch clients namespace.
 * It passes a relative route, the shared serializer options and a descriptive label. Listing takes
 * no input, while validation posts the credential.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Clients;

namespace PriroTec.Conductor.AppPaths;

public sealed record IdentityProjectList(IReadOnlyList<IdentityProject> Items);

public sealed record IdentityProject(
    string Slug,
    string Status,
    IReadOnlyList<IdentityApp> Apps,
    string? Name = null,
    string? TaskPrefix = null,
    string? Language = null,
    string? UserLanguage = null);

public sealed record IdentityApp(
    string Slug,
    string Status,
    IReadOnlyList<IdentityModule> Modules,
    IReadOnlyList<string>? Scopes = null);

public sealed record IdentityModule(
    string Slug,
    string Status,
    IReadOnlyList<string>? Scopes = null);

/// <summary>
/// Only Valid is required, so a failed validation can return with every identity detail left null.
/// </summary>
public sealed record IdentityPatValidation(
    bool Valid,
    long? UserId,
    string? Scopes,
    string? MachineId,
    string? Audience,
    string? UserName,
    string? KeyId);

public interface IIdentityClient
{
    Task<IdentityProjectList> ListProjectsAsync(CancellationToken cancellationToken = default);
    Task<IdentityProjectList> ListAccessibleProjectsAsync(CancellationToken cancellationToken = default);
    Task<IdentityPatValidation> ValidatePatAsync(string credential, CancellationToken cancellationToken = default);
}

/// <summary>Reads Identity's eligible project catalog (project → app → module graph + status).</summary>
public sealed class IdentityClient : IIdentityClient
{
    /// <summary>
    /// Web defaults bind camelCase JSON names case-insensitively to the PascalCase record members.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    /// <summary>
    /// The routes below are relative, so the supplied HttpClient needs a BaseAddress or the request
    /// throws.
    /// </summary>
    public IdentityClient(HttpClient http) { _http = http; }

    public async Task<IdentityProjectList> ListProjectsAsync(CancellationToken cancellationToken = default)
        => await _http.GetEnvelopeAsync<IdentityProjectList>("identity/projects", Json, "identity projects", cancellationToken);

    public async Task<IdentityProjectList> ListAccessibleProjectsAsync(CancellationToken cancellationToken = default)
        => await _http.GetEnvelopeAsync<IdentityProjectList>("identity/projects/accessible", Json, "identity accessible projects", cancellationToken);

    public async Task<IdentityPatValidation> ValidatePatAsync(string credential, CancellationToken cancellationToken = default)
        => await _http.PostEnvelopeAsync<object, IdentityPatValidation>("identity/pat/validate", new { credential }, Json, "identity pat validate", cancellationToken);
}
