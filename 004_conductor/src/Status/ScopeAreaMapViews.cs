/*
 * Builds an area-map view from a clone's scopes file, measured code-area steps and the registry's
 * scope owners. Areas and apps are sorted case-insensitively. Each area card lists its scopes,
 * cone plus closure, shared paths with the other areas whose cone covers them, its measured steps,
 * and its incoming routes. Routes are built by expanding each app's uses entry over every scope
 * its area carries. Common areas are regrouped by scope.
 */
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Paths;

namespace PriroTec.Conductor.Status;

/// <summary>Bir klonun manifestinden alan haritasi gorunumu: app'ler, alan kartlari, uses girisleri ve ortak alanlar.
/// Scope'lar registry'den okunur; registry olculemediyse InRegistry null kalir.</summary>
public static class ScopeAreaMapViews
{
    /// <summary>
    /// Used as the module name on cards for areas that have no module.
    /// </summary>
    public const string CommonModule = "_common";

    public static ScopeAreaMapView Build(WorktreeScopesFile file, ScopeCodeAreas.Measured measured, CodeAreaRegistryScopes registry)
    {
        WorktreeAreaMap map;
        try
        {
            map = file.LoadAreas();
        }
        catch (JsonException ex)
        {
            // A map that fails to parse returns empty lists, the error text and code, and the
            // registry failure, so the caller still learns why the registry was not measured.
            return new([], [], [], [], "alan haritasi cozulemedi: " + ex.Message, registry.Failure)
            {
                UnmeasuredCode = ScopeAreaMapCodes.MapUnresolved,
                UnmeasuredParams = new Dictionary<string, object> { ["error"] = ex.Message },
            };
        }

        // Returns null rather than false when the registry was not measured, so "unknown" stays
        // separate from "absent".
        bool? InRegistry(string key) => registry.Measured ? registry.Owner(key) is not null : null;
        IReadOnlyList<string> ScopesOf(string key) => registry.Owner(key)?.Scopes ?? [];
        var areas = map.Areas.Values.OrderBy(a => a.Key, StringComparer.OrdinalIgnoreCase).ToList();
        // Flattens the per-app uses lists into one entry per app and area pair.
        var uses = map.Uses.SelectMany(u => u.Value.Select(x => new ScopeAreaUse(u.Key, x.Area, x.DefaultFor, x.Origin))).ToList();
        // Gelen giris: uses ile alani alan app, alanin tasidigi her scope ile.
        var routes = uses.SelectMany(u => ScopesOf(u.Area).Select(s => new ScopeAreaRoute(u.App, s, u.Area))).ToList();
        // Example: a cone of [a] and a closure of [A, b] give [a, b], because Distinct ignores
        // case and keeps the first spelling.
        var cards = areas.Select(area => new ScopeAreaCard(area.Key, area.App, area.Module ?? CommonModule, area.IsCommon,
            ScopesOf(area.Key), InRegistry(area.Key), area.Entry.Cone,
            area.Entry.Cone.Concat(area.Entry.Closure).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            (area.Entry.Shared ?? []).Select(path => new ScopeAreaSharedPath(path, areas
                .Where(o => o.Key != area.Key && o.Entry.Cone.Any(c => RepoPaths.Covers(c, path)))
                .Select(o => o.Key).ToList())).ToList(),
            measured.Steps.Where(s => string.Equals(s.Record.Key, area.Key, StringComparison.OrdinalIgnoreCase))
                .SelectMany(ScopeCodeAreas.Steps).ToList(),
            measured.Unmeasured,
            routes.Where(r => string.Equals(r.Target, area.Key, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            Label = area.Sharing?.Label,
            About = area.Sharing?.About,
            UsedBy = map.UsersOf(area.Key),
            StepsUnmeasuredCode = measured.UnmeasuredText?.Code,
            StepsUnmeasuredParams = measured.UnmeasuredText?.Params,
        }).ToList();
        // An app's modules come only from areas with a non-null Module, so common areas with no
        // module are not listed under an app.
        var apps = map.Apps.Order(StringComparer.OrdinalIgnoreCase).Select(app => new ScopeAreaApp(app, ScopesOf(app),
            areas.Where(a => a.Module is not null && string.Equals(a.App, app, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Module!).ToList(), InRegistry(app))).ToList();
        // Ortak alanlarin scope'lari ve her scope'u tasiyan ortak alanlar.
        var commons = cards.Where(c => c.IsCommon).SelectMany(c => c.Scopes.Select(s => (Scope: s, c.Key)))
            .GroupBy(x => x.Scope, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ScopeAreaCommon(g.Key, g.Select(x => x.Key).ToList())).ToList();
        return new(apps, cards, routes, commons, null, registry.Failure) { Uses = uses };
    }
}
