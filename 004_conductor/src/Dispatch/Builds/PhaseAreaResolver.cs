using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>   Turns one phase's code area key into <see cref="PhaseArea"/> (shared-spec.md §9.10,
///             turn-code-area.md). Three matching paths over the worktree code-area map and the
///             code-area <b>registry scopes</b> being measured; nothing measures the checkout.
///             <para>
///             <b>Own:</b> the module key for a declared module, else the app; landed when that
///             registry owner carries the scope. <b>Given:</b> an author-named key that the app itself
///             uses. <b>Uses:</b> an areas-map entry this app <c>uses</c> whose
///             area carries the scope, exactly one (else disclosed ambiguity, or the named default,
///             else disclosed <c>NONE</c>). No resolvable area ⇒ <see cref="PhaseArea.NoArea"/>, a
///             legitimate fact. A given-but-unmeasurable area is never invented from the app name; a
///             phase that cannot resolve a measured area does not land (§12.8.9).</para>
/// </summary>
public static class PhaseAreaResolver
{
    private static string WizardFix => ConductorMessages.Text("turn.phase.area#part.wizard.fix");
    private static string WizardPath => ConductorMessages.Text("turn.phase.area#part.wizard");

    /// <summary>   Resolves the phase against the area registry the turn spec carries. A registry
    ///             that cannot be read is <see cref="PhaseAreaResolution"/>-unmeasured
    ///             (<see cref="CodeAreaRegistryScopes.LoadByCommit"/>). The worktree's own
    ///             <see cref="WorktreeScopesFile.CodeAreasRelative"/> file stays the <b>input</b>
    ///             (the app's declared <c>uses</c>). No manifest is "no registry, no area"
    ///             (<see cref="PhaseArea.NoArea"/>), not a failure. A cone with <b>no declared scope</b>
    ///             (a pool turn) resolves <see cref="PhaseArea.NoArea"/> without reading the registry.</summary>
    public static async System.Threading.Tasks.Task<PhaseAreaResolution> ResolveAsync(
        WorktreeScopesFile manifest, string? app, string? module, string? scope,
        Func<System.Threading.Tasks.Task<CodeAreaRegistryScopes>> registry)
    {
        Pending pending = Start(manifest, app, scope);
        if (pending.Done is not null) return pending.Done;
        return WithLegacyKey(pending,
            Finish(pending, module, await registry()));
    }

    /// <summary>   The synchronous form of <see cref="ResolveAsync"/>, over an already-read registry
    ///             (tests; callers that read it themselves).</summary>
    public static PhaseAreaResolution Resolve(WorktreeScopesFile manifest, string? app, string? module,
        string? scope, CodeAreaRegistryScopes registry)
    {
        Pending pending = Start(manifest, app, scope);
        return pending.Done ?? WithLegacyKey(pending, Finish(pending, module, registry));
    }

    /// <summary>   Resolves an author-given <c>code_area</c> key (other than the word
    ///             <c>default</c>, taken before this runs) on its own terms: the named area itself
    ///             must be one of the app's own or a common area, and its registry owner must carry
    ///             the cone scope (shared-spec.md §12.8.7).</summary>
    public static PhaseAreaResolution ResolveGiven(WorktreeScopesFile manifest, string? app, string? scope,
        string given, CodeAreaRegistryScopes registry)
    {
        string key = given.Trim();
        string? coneScope = WorktreeScopesFile.ResolveConeScope(scope);
        if (coneScope is null || WorktreeScopesFile.IsConelessByDesign(coneScope))
            return PhaseAreaResolution.Reject("turn.phase.area.given.scope",
                ConductorMessages.Text("turn.phase.area.given.scope#scope", ("key", key),
                    ("scope", coneScope is { } s
                        ? ConductorMessages.Text("turn.phase.area.given.scope#part.scope.coneless", ("scope", s))
                        : ConductorMessages.Text("turn.phase.area.given.scope#part.scope.empty"))));

        if (string.IsNullOrWhiteSpace(app))
            return PhaseAreaResolution.Reject("turn.phase.area.given.scope",
                ConductorMessages.Text("turn.phase.area.given.scope#app", ("key", key)));
        string a = app.Trim();

        WorktreeAreaMap map;
        try { map = manifest?.LoadAreas() ?? WorktreeAreaMap.Empty; }
        catch (Exception ex) when (ex is JsonException or System.IO.IOException or UnauthorizedAccessException)
        {
            return PhaseAreaResolution.NotMeasured(MapUnresolved(manifest!, ex));
        }
        if (!map.Areas.TryGetValue(key, out WorktreeArea? area))
        {
            // A key with zero map entries deserves a better fix than the generic list: the
            // map-only form of "named an area but no map was consulted", or the keys this app
            // can actually use for this scope.
            System.Collections.Generic.List<PhaseAreaCandidate> candidates = map.Areas.Values
                .Where(x => (string.Equals(x.App, a, StringComparison.OrdinalIgnoreCase) || x.IsCommon)
                            && (!registry.Measured || registry.Owner(x.Key)?.Carries(coneScope) == true))
                .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.AsCandidate()).ToList();
            return PhaseAreaResolution.RejectWithCandidates("turn.phase.area.given.unknown",
                ConductorMessages.Text("turn.phase.area.given.unknown", ("key", key),
                    ("clone", manifest is null
                        ? ConductorMessages.Text("turn.phase.area.given.unknown#part.clone.no.map") : ""),
                    ("app", a), ("scope", coneScope)),
                candidates, ConductorMessages.Text("turn.phase.area.given.unknown#part.fix",
                    ("wizard", WizardPath)));
        }
        // The registry names the key's owner: who uses it and whether it carries this scope.
        if (!registry.Measured)
            return PhaseAreaResolution.NotMeasured(RegistryUnmeasured(registry));
        if (!string.Equals(area.App, a, StringComparison.OrdinalIgnoreCase) && !area.IsCommon)
            return PhaseAreaResolution.Reject("turn.phase.area.given.private",
                ConductorMessages.Text("turn.phase.area.given.private", ("key", area.Key),
                    ("owner", area.App), ("app", a), ("wizard", WizardPath)));
        CodeAreaOwner? owner = registry.Owner(area.Key);
        if (owner is null) return MissingInRegistry(area.Key);
        if (!owner.Carries(coneScope))
            return PhaseAreaResolution.Reject("turn.phase.area.given.scope.mismatch",
                ConductorMessages.Text("turn.phase.area.given.scope.mismatch", ("key", area.Key),
                    ("scope", coneScope), ("scopes", owner.Scopes is { Count: > 0 } scopes
                        ? string.Join(", ", scopes)
                        : ConductorMessages.Text("turn.phase.area.given.scope.mismatch#part.scopes.none"))));
        return Land(registry, new PhaseArea("given", area.Key));
    }

    /// <summary>   The answer already settled before the registry is needed (no cone, no app, no
    ///             manifest, an unreadable map, a coneless scope), else the one map read every
    ///             other path shares.</summary>
    private static Pending Start(WorktreeScopesFile? manifest, string? app, string? scope)
    {
        string? cone = WorktreeScopesFile.ResolveConeScope(scope);
        string? a = string.IsNullOrWhiteSpace(app) ? null : app.Trim();
        if (cone is null || a is null || manifest is null) return Pending.Finished(PhaseAreaResolution.Resolved(PhaseArea.NoArea));
        WorktreeAreaMap map;
        try { map = manifest.LoadAreas(); }
        catch (Exception ex) when (ex is JsonException or System.IO.IOException or UnauthorizedAccessException)
        {
            return Pending.Finished(PhaseAreaResolution.NotMeasured(MapUnresolved(manifest, ex)));
        }
        return WorktreeScopesFile.IsConelessByDesign(cone)
            ? Pending.Finished(PhaseAreaResolution.Resolved(PhaseArea.NoArea))
            : new Pending(null, map, a, cone);
    }

    /// <summary>   Appends to a rejection a note naming the app's legacy bookkeeping key, if the map
    ///             has one (shared-spec.md §12.8.21). A resolution that did not reject, or an app
    ///             without a legacy key, comes back unchanged: this is a relabeling of an answer
    ///             already reached, never a second chance at one.</summary>
    private static PhaseAreaResolution WithLegacyKey(Pending start, PhaseAreaResolution result)
    {
        if (!result.Rejected) return result;
        string? legacy = start.Areas.LegacyKeyOf(start.App);
        if (legacy is null) return result;
        string note = ConductorMessages.Text("turn.phase.area#part.legacy",
            ("legacy", legacy), ("app", start.App), ("wizard", WizardFix));
        return result.Head is null
            ? result with { Failure = result.Failure + "\n" + note }
            : PhaseAreaResolution.RejectWithCandidates(result.Code, result.Head + "\n" + note,
                result.Candidates, result.PermanentFix);
    }

    /// <summary>   Lands the phase on a measured registry: own, then the uses fallback.</summary>
    private static PhaseAreaResolution Finish(Pending start, string? module, CodeAreaRegistryScopes reg)
    {
        WorktreeAreaMap areas = start.Areas;
        string app = start.App, scope = start.Scope;
        if (!reg.Measured)
            return PhaseAreaResolution.NotMeasured(RegistryUnmeasured(reg));

        (string? ownKey, PhaseAreaResolution? ownFailure) = OwnKey(reg, app, string.IsNullOrWhiteSpace(module) ? null : module.Trim(), scope);
        if (ownFailure is not null) return ownFailure;
        if (ownKey is not null)
        {
            // The registry names the module; the author's map must carry the entry. A missing
            // entry is a disclosed map gap (shared-spec.md §9.10), not a phase failure.
            if (!areas.Areas.ContainsKey(ownKey))
                return PhaseAreaResolution.Reject("turn.phase.area.own.missing",
                    ConductorMessages.Text("turn.phase.area.own.missing", ("scope", scope),
                        ("key", ownKey), ("wizard", WizardFix)));
            return Land(reg, new PhaseArea("own", ownKey));
        }

        List<string> usedKeys = areas.UsesOf(app)
            .Where(use => reg.Owner(use.Area)?.Carries(scope) == true)
            .Select(use => use.Area)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (usedKeys.Count == 1) return Land(reg, new PhaseArea("uses", usedKeys[0]));
        if (usedKeys.Count > 1)
        {
            string? named = areas.DefaultOf(app, scope);
            if (named is not null && usedKeys.Contains(named, StringComparer.OrdinalIgnoreCase))
                return Land(reg, new PhaseArea("uses-default", named));
            return PhaseAreaResolution.RejectWithCandidates(
                "turn.phase.area.shared.ambiguous",
                ConductorMessages.Text("turn.phase.area.shared.ambiguous", ("app", app),
                    ("scope", scope), ("count", usedKeys.Count)),
                usedKeys.Select(k => areas.Areas[k].AsCandidate()).ToList(),
                ConductorMessages.Text("turn.phase.area.shared.ambiguous#part.fix",
                    ("wizard", WizardPath), ("app", app), ("scope", scope)));
        }
        // Bookkeeping that uses an area outside the registry is a registry gap, not a
        // silent "no area" that lets merge skip the module (shared-spec.md §9.9).
        WorktreeAreaUse? orphanUse = areas.UsesOf(app)
            .FirstOrDefault(use => reg.Owner(use.Area) is null);
        if (orphanUse is not null) return MissingInRegistry(orphanUse.Area);

        // A common area of another app may carry this scope while this app does not declare
        // it in `uses`. Do not silently land NoArea; disclose those candidates so the
        // wizard/planner has an exact fix.
        List<PhaseAreaCandidate> ownedCandidates = areas.Areas.Values
            .Where(area => area.IsCommon && reg.Owner(area.Key)?.Carries(scope) == true
                           && !string.Equals(area.App, app, StringComparison.OrdinalIgnoreCase))
            .OrderBy(area => area.Key, StringComparer.OrdinalIgnoreCase)
            .Select(area => area.AsCandidate())
            .ToList();
        return PhaseAreaResolution.RejectWithCandidates(
            "turn.phase.area.shared.none",
            ConductorMessages.Text("turn.phase.area.shared.none", ("app", app), ("scope", scope)),
            ownedCandidates,
            ConductorMessages.Text("turn.phase.area.shared.none#part.fix",
                ("wizard", WizardPath), ("app", app), ("scope", scope)));
    }

    /// <summary>   The own key a measured registry names for this app's phase, or a rejection when
    ///             the names themselves do not resolve: a module names the module key
    ///             (<see cref="WorktreeAreaKey.Of"/>), otherwise the app key; landed when that owner
    ///             carries the scope, or exactly one module of the app carries it.</summary>
    private static (string? Key, PhaseAreaResolution? Failure) OwnKey(CodeAreaRegistryScopes reg,
        string app, string? module, string scope)
    {
        if (module is not null)
        {
            string key = WorktreeAreaKey.Of(app, module);
            CodeAreaOwner? owner = reg.Owner(key);
            return owner is null
                ? (null, MissingInRegistry(key))
                : (owner.Carries(scope) ? key : null, null);
        }
        CodeAreaOwner? appOwner = reg.Owner(app);
        if (appOwner is null) return (null, MissingInRegistry(app));
        IReadOnlyList<CodeAreaOwner> modules = reg.ModulesOf(app);
        if (modules.Count == 0) return (appOwner.Carries(scope) ? app : null, null);
        var carriers = modules.Where(m => m.Carries(scope)).Select(m => m.Key).ToList();
        return carriers.Count switch
        {
            0 => (null, null),
            1 => (carriers[0], null),
            _ => (null, PhaseAreaResolution.Reject("turn.phase.area.module.ambiguous",
                ConductorMessages.Text("turn.phase.area.module.ambiguous", ("app", app), ("scope", scope),
                    ("carriers", string.Join(", ", carriers))))),
        };
    }

    /// <summary>   Lands a chosen area key against the registry: the owner must exist, and a module
    ///             owner must not carry more than one scope (shared-spec.md §10.5) — such a module
    ///             is rejected.</summary>
    private static PhaseAreaResolution Land(CodeAreaRegistryScopes reg, PhaseArea area)
    {
        string key = area.Key;
        CodeAreaOwner? owner = reg.Owner(key);
        if (owner is null) return MissingInRegistry(key);
        if (owner.Module is not null && owner.Scopes is { Count: > 1 })
            return PhaseAreaResolution.Reject("turn.phase.area.module.scopes",
                ConductorMessages.Text("turn.phase.area.module.scopes", ("key", key),
                    ("scopes", string.Join(", ", owner.Scopes))));
        return PhaseAreaResolution.Resolved(area);
    }

    private static PhaseAreaResolution MissingInRegistry(string key) =>
        PhaseAreaResolution.Reject("turn.phase.area.registry.missing",
            ConductorMessages.Text("turn.phase.area.registry.missing", ("key", key)));

    private static string MapUnresolved(WorktreeScopesFile manifest, Exception ex) =>
        ConductorMessages.Text("turn.phase.area.unmeasured#map",
            ("path", manifest.Path), ("error", ex.Message));

    private static string RegistryUnmeasured(CodeAreaRegistryScopes registry) =>
        ConductorMessages.Text("turn.phase.area.unmeasured#registry", ("failure", registry.Failure));

    /// <summary>   The already-reached answer, or the map read with the trimmed app and cone scope
    ///             that every path below shares.</summary>
    private sealed record Pending(PhaseAreaResolution? Done, WorktreeAreaMap Areas, string App, string Scope)
    {
        public static Pending Finished(PhaseAreaResolution done) =>
            new(done, WorktreeAreaMap.Empty, string.Empty, string.Empty);
    }
}
