/*
 * Validates operator area and scope input into a selector, then turns a project's lane seats into
 * views of who holds which area. Read filters a project's seats and builds one row per lane
 * through Row, and adds a proposed lane when a role or scope is known. ReadProject walks every
 * area key found in the clone manifests and checks it against the registry owner's scopes. Each
 * key either becomes a classified gap or, for each usable scope, calls SelectorOf and then Read.
 * The Unmeasured text list and UnmeasuredParts list the same sources in the same order.
 */
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Settings;

/// <summary>
/// Proje × alan matrisi: alan görünümleri (Areas), sınıflı eksik köşeler (Gaps)
/// ve ölçülemeyen kaynakların düz metni (Unmeasured).
/// </summary>
public sealed record LaneProjectAreasView(
    string Project,
    IReadOnlyList<LaneAreaSeatsView> Areas,
    IReadOnlyList<LaneProjectAreaGap> Gaps,
    IReadOnlyList<string> Unmeasured)
{
    /// <summary>
    /// Defaults to an empty array, so a view built without setting it has an empty list rather than
    /// null; ReadProject fills it from LaneSeatOrphans.
    /// </summary>
    public IReadOnlyList<LaneSeatOrphan> Orphans { get; init; } = Array.Empty<LaneSeatOrphan>();
    /// <summary>Unmeasured düz metninin kod taşıyan eşi (boş varsayılan).</summary>
    public IReadOnlyList<CodedPart> UnmeasuredParts { get; init; } =
        Array.Empty<CodedPart>();
}

/// <summary>Lane × alan hizasının salt okunur görünümü.</summary>
public static class LaneAreaSeats
{
    /// <summary>Operatör girdisi (alan/scope) ön denetimden geçer; boş ya da
    /// '/' taşıyan scope kendi sınıflı nedeniyle durur.</summary>
    public static LaneAreaSelector SelectorOf(string area, string scope)
    {
        // Null is treated as empty and both values are trimmed, so null, empty and whitespace-only
        // input all reach the same required-input rejection.
        var areaKey = (area ?? string.Empty).Trim();
        var dualScope = (scope ?? string.Empty).Trim();
        if (areaKey.Length == 0 || dualScope.Length == 0)
        {
            // The message quotes the raw, untrimmed values, so the operator sees exactly what was
            // sent.
            throw Invalid(area, scope,
                $"alan anahtari ve scope zorunlu (alan '{area}', scope '{scope}')" +
                "; scope yerine alanin tumu icin '*' yazilir.");
        }
        // The scope is joined to the area key with '/' below, so a slash in the scope would shift
        // the parts, for example scope "x/y" on "app" would read as "app/x/y".
        if (dualScope.Contains('/'))
        {
            throw Invalid(area, scope,
                $"scope '{scope}' '/' tasiyamaz; modul alan anahtarinda yazilir ('app/modul').");
        }
        // '*' bütün alan demektir: alanın kendisi olamaz.
        if (areaKey == "*" || areaKey.Count(c => c == '/') > 1)
        {
            // An area key allows at most one slash: "app" and "app/modul" pass, while "a/b/c" has
            // two and is rejected.
            throw Invalid(area, scope,
                $"'{area}' alan anahtari degil; alan anahtari 'app' ya da 'app/modul' bicimindedir.");
        }
        return LaneAreaSelector.Parse(areaKey + "/" + dualScope);
    }

    /// <summary>
    /// All three rejections share the code "lane.area.invalid"; a null area concatenates as empty
    /// in C#, and a null scope is replaced explicitly, so the params never hold "null".
    /// </summary>
    private static ConductorException Invalid(string? area, string? scope, string reason) =>
        ConductorException.Rejected(
            "lane.area.invalid",
            reason,
            null,
            LaneAreaSelector.InvalidParams(area + "/" + (scope ?? string.Empty), reason));

    /// <summary>Projenin lane'leri (lane adına göre sıralı) seçilen alan için
    /// satırlara çevrilir; rol verilmişse (ya da scope varsa) proposal üçlüsü
    /// eklenir.</summary>
    public static LaneAreaSeatsView Read(
        string project,
        LaneAreaSelector selector,
        IEnumerable<LaneSeat> seats,
        string? role)
    {
        // A selector without a scope is reported as "*", so the view always carries a scope
        // string.
        var areaKey = selector.AreaKey;
        var scopeKey = selector.Scope ?? "*";
        // Project matching and lane ordering are case-insensitive; the list is materialized
        // because it is read both for rows and for the existing-lane lookup.
        var projectSeats = seats
            .Where(s => string.Equals(s.Project, project, StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.Lane, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var rows = projectSeats.Select(l => Row(l, selector)).ToList();

        // A blank role falls back to the selector's scope, so a proposal is built when either a
        // role is given or the selector is scoped, and none when both are missing.
        var roleName = string.IsNullOrWhiteSpace(role) ? selector.Scope : role.Trim();
        LaneAreaSeatProposalView? proposal = null;
        if (roleName is not null)
        {
            var shaped = LaneSeatProposal.For(project, areaKey, scopeKey, roleName, "work");
            // Stored lane names are compared trimmed and case-insensitively with the proposed
            // name; the untrimmed stored name is returned, or null when no lane already has that
            // name.
            var existing = projectSeats
                .FirstOrDefault(l => string.Equals(l.Lane.Trim(), shaped.Lane, StringComparison.OrdinalIgnoreCase))
                ?.Lane;
            proposal = new LaneAreaSeatProposalView(
                shaped.Lane, shaped.Role, shaped.Area, existing);
        }

        // The flag is true when at least one row reaches the selection with a Via of "area" or
        // "app".
        return new LaneAreaSeatsView(
            project,
            areaKey,
            scopeKey,
            selector.ToString(),
            rows.Any(r => r.Via is "area" or "app"),
            rows,
            proposal);
    }

    /// <summary>Proje × alan matrisi: clone'lardaki alan anahtarları registry
    /// scope'larıyla eşlenir; scope'u olmayan, kayıtsız, cone'suz ya da
    /// ölçülemeyen alanlar sınıflı Gap olarak yazılır.</summary>
    public static LaneProjectAreasView ReadProject(
        string project,
        ProjectManifests clones,
        CodeAreaRegistryScopes registry,
        IEnumerable<LaneSeat> seats)
    {
        // Seats are materialized once because they are passed to Read for every area and scope and
        // again to the orphan reader.
        var projectSeats = seats.ToList();
        // Area keys from all clone maps are merged without regard to case, so "App" and "app"
        // count once, and they are sorted the same way.
        var areaKeys = clones.AreaMaps
            .SelectMany(m => m.Areas.Areas.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var areas = new List<LaneAreaSeatsView>();
        var gaps = new List<LaneProjectAreaGap>();
        foreach (var areaKey in areaKeys)
        {
            // When the registry could not be measured, every area key becomes an "unmeasured" gap
            // and no area view is produced.
            if (!registry.Measured)
            {
                gaps.Add(new LaneProjectAreaGap(
                    areaKey, null, "unmeasured",
                    CodedText.Of("lane.area.gap.registry.unmeasured",
                        $"registry scope'lari OLCULEMEDI (yok degil): {registry.Failure}",
                        ("failure", registry.Failure!))));
                continue;
            }
            var owner = registry.Owner(areaKey);
            if (owner is null)
            {
                gaps.Add(new LaneProjectAreaGap(
                    areaKey, null, "unregistered",
                    CodedText.Of("lane.area.gap.unregistered",
                        $"'{areaKey}' {project} registry'sinde aktif uygulama ya da modul degil; panel scope'u yok",
                        ("key", areaKey), ("project", project))));
                continue;
            }
            // A null scope list means the scopes were not read and is classed "unmeasured"; an
            // empty list means read but empty and is classed "no-scope" below.
            if (owner.Scopes is null)
            {
                gaps.Add(new LaneProjectAreaGap(
                    areaKey, null, "unmeasured",
                    CodedText.Of("lane.area.gap.scopes.unread",
                        $"registry '{areaKey}' sahibinin scope alanini tasimadi; scope OLCULEMEDI (yok degil)",
                        ("key", areaKey))));
                continue;
            }
            if (owner.Scopes.Count == 0)
            {
                // An app-level owner whose app has modules gets a reason pointing to the module
                // rows, but the gap kind stays "no-scope".
                var modular = owner.Module is null && registry.ModulesOf(owner.App).Count > 0;
                var reason = modular
                    ? CodedText.Of("lane.area.gap.modular.app",
                        $"'{areaKey}' modullu uygulama; scope'lar modullerin panel satirindadir",
                        ("key", areaKey))
                    : CodedText.Of("lane.area.gap.no.scope",
                        $"'{areaKey}' panelde scope tasimiyor",
                        ("key", areaKey));
                gaps.Add(new LaneProjectAreaGap(areaKey, null, "no-scope", reason));
                continue;
            }
            // Scopes are deduplicated case-insensitively, and each one yields either a coneless
            // gap or an area view, so one area key can produce several views.
            foreach (var scope in owner.Scopes.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (WorktreeScopesFile.IsConelessByDesign(
                        WorktreeScopesFile.ResolveConeScope(scope)))
                {
                    gaps.Add(new LaneProjectAreaGap(
                        areaKey, scope, "coneless",
                        CodedText.Of("lane.area.gap.coneless",
                            $"'{scope}' tasarimla cone'suz; bu scope'un fazi alan tasimaz",
                            ("scope", scope))));
                    continue;
                }
                // SelectorOf throws for an empty scope or a scope containing '/', so such a
                // registry scope aborts the whole matrix with a ConductorException.
                areas.Add(Read(project, LaneAreaSeats.SelectorOf(areaKey, scope), projectSeats, null));
            }
        }

        // A registry entry is added only when the registry was not measured; clone unreadable
        // sources come first.
        return new LaneProjectAreasView(project, areas, gaps, [
            ..clones.Unreadable,
            ..clones.AreasUnreadable,
            ..(registry.Measured ? Array.Empty<string>() : new[] {
                $"registry scope'lari ({registry.Failure})"
            })
        ])
        {
            // UnmeasuredParts follows the same three sources in the same order as the Unmeasured
            // text.
            Orphans = LaneSeatOrphans.Read(project, projectSeats),
            UnmeasuredParts =
            [
                ..clones.UnreadableParts,
                ..clones.AreasUnreadableParts,
                ..(registry.Measured ? Array.Empty<CodedPart>() : new[] {
                    CodedText.Of("lane.areas.source.registry.unmeasured",
                        $"registry scope'lari ({registry.Failure})",
                        ("failure", registry.Failure!)).Part("unmeasured")
                })
            ]
        };
    }

    /// <summary>Bir lane'in seçilen alan için satırı: tuttuğu alanlar ve seçimi
    /// kapsayan selector (varsa).</summary>
    private static LaneAreaSeatRow Row(LaneSeat seat, LaneAreaSelector selector)
    {
        // With no scope in the selector, only the seat's unscoped areas are considered and matched
        // against "*"; with a scope, all of the seat's areas are checked against that scope.
        var scope = selector.Scope;
        var holds = scope is null
            ? LaneAreaCoverage.CoveringSelector(
                  seat.Areas.Where(a => a.Scope is null).ToList(),
                  selector.AreaKey, "*")
            : LaneAreaCoverage.CoveringSelector(
                  seat.Areas, selector.AreaKey, scope);

        // The row records whether the seat holds exactly this selector, which selector covers it,
        // and a null Via when nothing covers it.
        return new LaneAreaSeatRow(
            seat.Lane,
            seat.EffectiveRole,
            !seat.IsDisabled,
            seat.Areas.Select(a => a.ToString()).ToList(),
            seat.Areas.Contains(selector),
            holds?.ToString(),
            holds is null ? null : LaneAreaVia.Of(holds));
    }
}
