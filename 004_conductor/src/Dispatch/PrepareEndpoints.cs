using System.Linq.Expressions;
using System.Text.Json;
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.TextCatalog;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// `GET /api/dispatch/prepare` — the registry-driven selectable options for <c>prepare_identity</c>.
/// The project/application pickers come straight off the active registry (never a hardcoded allowlist, so a
/// project added later appears without a server change), resolved by <see cref="Targets"/>;
/// the role picker comes from Source Manager's canonical active-profile list (only an active
/// roster profile is offered, never invented or defaulted). A thin adapter: the strings flow
/// through in the request language.
/// </summary>
public static class PrepareEndpoints
{
    /// <summary>The selectable roles and project/application targets.</summary>
    public static async Task<IResult> GetOptions(IIdentityClient identity, ICatalogClient catalog, CancellationToken ct)
    {
        var options = await UpstreamOperation.RunAsync("prepare.options.failed", async () =>
        {
            var registry = await identity.ListProjectsAsync(ct);
            var roles = await catalog.ListProfilesAsync(ct);
            var roleList = roles.Items
                .Where(p => string.Equals(p.Status, "active", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Role)
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(r => r, StringComparer.Ordinal);
            var targets = Targets(registry)
                .Select(t => new { key = t.KeyId, projectSlug = t.ProjectSlug, applicationSlug = t.ApplicationSlug })
                .OrderBy(t => t.key);
            return new { roles = roleList, targets };
        });
        return Results.Ok(options);
    }

    private static IEnumerable<(string KeyId, string ProjectSlug, string ApplicationSlug)> Targets(IdentityProjectList registry) =>
        registry.Items
            .Where(p => IdentityLifecycle.IsActive(p.Status))
            .SelectMany(p => IdentityLifecycle.ActiveApps(p), (p, a) => (KeyId: p.Slug + "-" + a.Slug, ProjectSlug: p.Slug, ApplicationSlug: a.Slug));

    /// <summary>The one route that issues a real per-key credential.</summary>
    public static async Task<IResult> PostPrepare(PrepareRequest body, PrepareOrchestrator orchestrator, CancellationToken ct)
    {
        var report = await orchestrator.PrepareAsync(body, ct, true);
        return Results.Ok(report);
    }
}
