/*
 * Compares the code-area registry with the projects' area maps and returns a report that either
 * lists the mismatches or says measurement was not possible. Measure first checks that every
 * source was read, that the registry was measured and that every area owner has a scope list, and
 * it stops with a not-measured report at the first failed check. Only then does it run five
 * independent checks over the same owners, maps and registry. Each check sorts its own results
 * case-insensitively, and the checks' results are appended in a fixed order, so the report is
 * grouped by kind.
 */
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// CodeAreaRegistry ile projelerin alan haritaları arasındaki çelişkilerin ölçümü.
/// Kaynaklardan biri okunamazsa "çelişki yok" denmez, ölçülmedi diye raporlanır.
/// Ölçülen türler: haritada alanı olmayan sahip, registry'de olmayan alan,
/// belirsiz ortak alan, birden fazla scope ilan eden modül ve gölgelenen uses girdisi.
/// </summary>
public static class CodeAreaMismatches
{
    public static CodeAreaMismatchReport Measure(
        ProjectManifests sources, CodeAreaRegistryScopes registry)
    {
        // Unreadable manifests and unreadable area maps are pooled. One unreadable source of
        // either kind is enough to skip the whole measurement, and the report names them joined
        // with "; ".
        var unreadable = sources.Unreadable.Concat(sources.AreasUnreadable).ToList();
        if (unreadable.Count > 0)
        {
            return CodeAreaMismatchReport.NotMeasured(ConductorMessages.Text(
                "worktree.area.mismatch.unmeasured#map",
                ("sources", string.Join("; ", unreadable))));
        }

        // The not-measured report also keeps the registry's FailureCoded value through the with
        // expression, not just the failure text.
        if (!registry.Measured)
        {
            // Registry okunamadıysa "çelişki yok" DENMEZ: "bilmiyorum" de. Yoksa
            // bozuk bir dosya panele hiç çelişki kalmamış gibi gösterirdi.
            return CodeAreaMismatchReport.NotMeasured(ConductorMessages.Text(
                "worktree.area.mismatch.unmeasured#registry",
                ("failure", registry.Failure))) with { FailureCoded = registry.FailureCoded };
        }

        var owners = AreaOwners(registry);

        // scopes null olan sahip ÖLÇÜLEMEDİ; aşağıdaki ölçümler Scopes'u gezer.
        // Ölçülemeyince FAIL EDİP SÖYLE — yarım saymak (ölçülemeyen sahip görünmez
        // kalsın) YALAN olurdu.
        var unmeasured = owners.Where(o => o.Scopes == null).Select(o => o.Key).ToList();
        if (unmeasured.Count > 0)
        {
            // Every owner that lacks scopes is named in the message, joined with ", ", not just
            // the first one found.
            return CodeAreaMismatchReport.NotMeasured(ConductorMessages.Text(
                "worktree.area.mismatch.unmeasured#owners",
                ("owners", string.Join(", ", unmeasured))));
        }

        // Every check after this point dereferences Scopes without a null test, so it relies on
        // the owner check above having passed. The order of the AddRange calls fixes the order of
        // the groups in the report.
        var mismatches = new List<CodeAreaMismatch>();
        mismatches.AddRange(MapMissing(sources, owners));
        mismatches.AddRange(RegistryMissing(sources, registry));
        mismatches.AddRange(SharedAmbiguous(sources, registry));
        mismatches.AddRange(ModuleScopes(owners));
        mismatches.AddRange(UsesShadowed(sources, registry));
        return new CodeAreaMismatchReport(mismatches, null);
    }

    /// <summary>
    /// Alan sahipleri: modülü olan app'lerde modüller, modülsüz app'lerde app'in kendisi.
    ///</summary>
    static List<CodeAreaOwner> AreaOwners(CodeAreaRegistryScopes registry) =>
        registry.Owners.Where(o => o.Module != null || registry.ModulesOf(o.App).Count == 0).ToList();

    /// <summary>
    /// Falls back to every area map when no map answers Names(app). An app with no matching map is
    /// therefore judged against all maps, and the result is empty only when there are no maps at
    /// all.
    /// </summary>
    static IReadOnlyList<CloneAreaMap> ClonesOf(ProjectManifests sources, string app)
    {
        var clones = sources.AreaMaps.Where(m => m.Names(app)).ToList();
        return clones.Count > 0 ? clones : sources.AreaMaps;
    }

    // ---- 1. Sahipte alan YOK (missing): sahip bir scope ilan ediyor, ama app'in
    //         alan haritası (ya da hiç haritası yok) sahibin anahtarını
    //         alan olarak tanımlamıyor.
    static IEnumerable<CodeAreaMismatch> MapMissing(
        ProjectManifests sources, IEnumerable<CodeAreaOwner> owners)
    {
        // Produces one candidate per owner and declared scope. An owner with two scopes can yield
        // two mismatches with the same key.
        return owners.SelectMany(o => o.Scopes.Select(s => new { owner = o, scope = s }))
            .Where(x =>
            {
                // Scopes that resolve to null or are coneless by design need no area, so they are
                // never reported here.
                var concreteScope = WorktreeScopesFile.ResolveConeScope(x.scope);
                if (concreteScope == null || WorktreeScopesFile.IsConelessByDesign(concreteScope))
                {
                    return false;
                }
                var clones = ClonesOf(sources, x.owner.App);
                // One map that lacks the owner's key is enough. For example, if two maps name app
                // "shop" and only one defines area "billing", the billing owner is reported. With
                // no maps at all, every owner with a cone scope is reported.
                return clones.Count == 0 || clones.Any(c => !c.Areas.Areas.ContainsKey(x.owner.Key));
            })
            .OrderBy(x => x.owner.Key, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.scope, StringComparer.OrdinalIgnoreCase)
            .Select(x => new CodeAreaMismatch(
                "haritada-yolu-yok",
                "turn.phase.area.own.missing",
                x.owner.Key,
                x.scope,
                Array.Empty<string>(),
                "sihirbaz",
                ConductorMessages.Text("worktree.area.mismatch#map.missing",
                    ("key", x.owner.Key), ("scope", x.scope))));
    }

    /// <summary>
    /// Harita ALAN TANIMLIYOR ama registry onu TANIMLAMIYOR.
    /// </summary>
    static IEnumerable<CodeAreaMismatch> RegistryMissing(
        ProjectManifests sources, CodeAreaRegistryScopes registry)
    {
        // Keys are deduplicated case-insensitively across all maps. A key survives only when
        // registry.Owner finds no owner for it, whichever map defined it.
        var keys = sources.AreaMaps.SelectMany(m => m.Areas.Areas.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(key => registry.Owner(key) == null)
            .OrderBy(key => key, StringComparer.OrdinalIgnoreCase);
        // These mismatches carry no scope and no areas, and they point to the panel rather than
        // the wizard.
        return keys.Select(key => new CodeAreaMismatch(
            "registry-de-yok",
            "turn.phase.area.registry.missing",
            key,
            null,
            Array.Empty<string>(),
            "panel",
            ConductorMessages.Text("worktree.area.mismatch#registry.missing",
                ("key", key))));
    }

    // ---- Ortak alan belirsiz: app'in uses ile aldığı birden fazla alan, app'in
    //      kendisinin taşımadığı aynı scope'u taşıyor ve o scope için varsayılan
    //      bu alanlardan birini seçmiyor.
    static IEnumerable<CodeAreaMismatch> SharedAmbiguous(
        ProjectManifests sources, CodeAreaRegistryScopes registry)
    {
        // Each map's uses entries are examined per app. The scopes each used area carries come
        // from its registry owner, and an area with no owner counts as carrying none.
        return sources.AreaMaps.SelectMany(map => map.Areas.Uses.SelectMany(app =>
            {
                var carried = app.Value.Select(use => new
                {
                    use.Area,
                    scopes = registry.Owner(use.Area)?.Scopes ?? Array.Empty<string>(),
                }).ToList();
                // A carried scope is a candidate only if it resolves, is not coneless and is not
                // already carried by the app's own modules or by the app itself. Distinct then
                // drops repeats of the same raw scope string.
                return carried.SelectMany(c => c.scopes)
                    .Where(scope =>
                    {
                        var s = WorktreeScopesFile.ResolveConeScope(scope);
                        return s != null && !WorktreeScopesFile.IsConelessByDesign(s)
                            && !CarriesOwn(registry, app.Key, s);
                    })
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(scope =>
                    {
                        // The map's default for this app and scope decides the case. For example,
                        // web uses A and B, and both carry lib/common. A default of A or B settles
                        // it; a default of null or C is reported with areas [A, B]. The DistinctBy
                        // further down keeps only the first app|scope pair across maps, before
                        // sorting.
                        var used = map.Areas.DefaultOf(app.Key, scope);
                        return new
                        {
                            app = app.Key,
                            scope,
                            used,
                            areas = carried.Where(c => c.scopes.Contains(scope, StringComparer.OrdinalIgnoreCase))
                                .Select(c => c.Area)
                                .OrderBy(a => a, StringComparer.OrdinalIgnoreCase)
                                .ToList(),
                        };
                    });
            }))
            .Where(x => x.areas.Count > 1 && (x.used == null
                || !x.areas.Contains(x.used, StringComparer.OrdinalIgnoreCase)))
            .DistinctBy(x => x.app.ToLowerInvariant() + "|" + x.scope.ToLowerInvariant())
            .OrderBy(x => x.app, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.scope, StringComparer.OrdinalIgnoreCase)
            .Select(x => new CodeAreaMismatch(
                "ortak-alan-belirsiz",
                "turn.phase.area.shared.ambiguous",
                x.app,
                x.scope,
                x.areas,
                "sihirbaz",
                ConductorMessages.Text("worktree.area.mismatch#shared.ambiguous",
                    ("app", x.app), ("scope", x.scope),
                    ("areas", string.Join(", ", x.areas)))));
    }

    // ---- Gölgelenen uses girdisi: app'in uses ile aldığı alanın scope'larından
    //      bazılarını app'in kendisi de taşıyor. Taşıdıkları raporlanır; alanın
    //      kalan scope'ları varsa mesajda ayrıca sayılır.
    static IEnumerable<CodeAreaMismatch> UsesShadowed(
        ProjectManifests sources, CodeAreaRegistryScopes registry)
    {
        // Use entries are collapsed case-insensitively to one per app and area pair across all
        // maps, so an area is judged once even if several maps list it.
        return sources.AreaMaps
            .SelectMany(map => map.Areas.Uses.SelectMany(app =>
                app.Value.Select(use => new { app = app.Key, area = use.Area })))
            .DistinctBy(x => x.app.ToLowerInvariant() + "|" + x.area.ToLowerInvariant())
            .Select(x =>
            {
                // The area's scopes are resolved, and any that do not resolve or are coneless are
                // dropped. The rest are deduplicated and sorted, so the lists in the message are
                // stable.
                var carried = (registry.Owner(x.area)?.Scopes ?? Array.Empty<string>())
                    .Select(WorktreeScopesFile.ResolveConeScope)
                    .OfType<string>()
                    .Where(s => !WorktreeScopesFile.IsConelessByDesign(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Scopes the app carries itself go into live, and the remaining scopes go into
                // dead. For example, area "shared" has scopes [a, b] and the app carries a, giving
                // live [a] and dead [b] and the partial message. If the app carries both, dead is
                // empty and the other message is used. An entry with no live scope is not
                // reported.
                var live = carried.Where(s => CarriesOwn(registry, x.app, s)).ToList();
                return new
                {
                    x.app,
                    x.area,
                    live,
                    dead = carried.Except(live, StringComparer.OrdinalIgnoreCase).ToList(),
                };
            })
            .Where(x => x.live.Count > 0)
            .OrderBy(x => x.app, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.area, StringComparer.OrdinalIgnoreCase)
            .Select(x => new CodeAreaMismatch(
                "uses-girisi-golgeli",
                "turn.phase.area.uses.shadowed",
                x.app,
                null,
                x.live,
                "sihirbaz",
                x.dead.Count > 0
                    ? ConductorMessages.Text("worktree.area.mismatch#uses.shadowed.partial",
                        ("app", x.app), ("area", x.area),
                        ("scopes", string.Join(", ", x.live)),
                        ("live", string.Join(", ", x.dead)))
                    : ConductorMessages.Text("worktree.area.mismatch#uses.shadowed.dead",
                        ("app", x.app), ("area", x.area),
                        ("scopes", string.Join(", ", x.live))))
            {
                // Used records which area the shadowed uses entry refers to, because Key holds the
                // app.
                Used = x.area,
            });
    }

    /// <summary>
    /// Scope'u app'in kendi modüllerinden biri (modülsüzse app'in kendisi) taşıyor mu.
    ///</summary>
    static bool CarriesOwn(CodeAreaRegistryScopes registry, string app, string scope)
    {
        // An app with modules is judged only by its modules, never by its own registry entry. A
        // modulesless app with no owner entry carries nothing.
        var modules = registry.ModulesOf(app);
        return modules.Count > 0
            ? modules.Any(m => m.Carries(scope))
            : registry.Owner(app)?.Carries(scope) == true;
    }

    // ---- 3. Sahip MODÜLÜ BİRDEN FAZLA scope ilan ediyor.
    static IEnumerable<CodeAreaMismatch> ModuleScopes(IEnumerable<CodeAreaOwner> owners)
    {
        // Only module owners are checked. App-level owners may declare several scopes without
        // being reported here.
        return owners.Where(o => o.Module != null && o.Scopes.Count > 1)
            .OrderBy(o => o.Key, StringComparer.OrdinalIgnoreCase)
            .Select(o => new CodeAreaMismatch(
                "modulde-coklu-scope",
                "turn.phase.area.module.scopes",
                o.Key,
                null,
                o.Scopes.ToList(),
                "panel",
                ConductorMessages.Text("worktree.area.mismatch#module.scopes",
                    ("key", o.Key), ("scopes", string.Join(", ", o.Scopes)))));
    }
}
