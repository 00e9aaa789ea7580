/*
 * Evaluates a scope-wizard edit of the worktree scopes manifest by comparing the composed result
 * text with the base text and collecting everything that should stop it from being applied. Check
 * is the entry point. It parses the result, then gathers blockers from new cone overlaps, coverage
 * gaps and orphaned project roots (repairs only), registry area mismatches and default-scope
 * assignments. It then builds resolution-loss questions and matches them against the caller's drop
 * answers. Loss questions come from resolving each registry app and scope against both manifests,
 * and from names the base map had that the result no longer has. A missing composed text, an
 * unparseable result or an invalid drop answer ends evaluation early with only an Error; every
 * other problem is reported as a blocker next to the diff and the edit outcome.
 */
using System.Text;
using System.Text.Json;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Paths;
using static PriroTec.Conductor.Dispatch.Builds.WorktreeScopesFile;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Set sihirbazinin kapilari. Tanimi olculemeyen kontrol sessiz gectirilmez —
/// kuyrukta <c>scope.wizard.unmeasured</c> olur.
/// </summary>
public static class ScopeWizardChecks
{
    /// <summary>
    /// Returns early with only an Error and no blockers when composition failed, the result does
    /// not parse, or a drop answer is invalid. Otherwise every blocker is collected and returned
    /// with the text, a diff and the edit outcome, so callers must check Error before reading
    /// Blockers.
    /// </summary>
    internal static Evaluation Check(string baseText, ScopeWizardComposer.Composition composed, string project, string app,
        HashSet<string>? inScope, IReadOnlyList<ScopeApplyBlocker> gates, ScopeRegistryApps registry, IBuildTreeView tree, string scopesFile,
        IReadOnlyList<ScopeWizardDropChoice>? drops = null)
    {
        // A blank base manifest means first setup; otherwise the edit is a repair, and only
        // repairs run the coverage and orphan checks below.
        var entry = string.IsNullOrWhiteSpace(baseText) ? "ilk-kurulum" : "onarim";
        var text = composed.Text;
        if (text is null)
        {
            // Composition produced no text, so its own error is passed on with empty blockers and
            // no diff or outcome.
            return new Evaluation(entry, null, null, composed.Error, [], null, composed.Produced, composed.Reads);
        }

        // A copy is taken so appending blockers never changes the caller's gate list.
        var blockers = gates.ToList();
        // The comparison is ordinal, so any textual difference, even whitespace, counts as a
        // change and avoids this blocker.
        if (string.Equals(text, baseText, StringComparison.Ordinal))
        {
            blockers.Add(ScopeApplyBlocker.Of("scope.wizard.unchanged",
                "set taban manifesti degistirmiyor; yazilacak bir sey yok."));
        }

        var candidate = new WorktreeScopesFile("sonuc", text);
        WorktreeAreaMap areas;
        IReadOnlyList<ScopeWizardLossQuestion> losses;
        try
        {
            // Loading the area map also validates the result; every later check relies on this
            // having succeeded.
            areas = candidate.LoadAreas();
        }
        catch (JsonException failure)
        {
            // A parse failure is an error, not a blocker, so gates and other checks are not
            // reported in this case.
            return new Evaluation(entry, null, null,
                ScopeText.Of("scope.wizard.edit.invalid", "sonuc manifest okuyucusundan gecmedi: " + failure.Message,
                    ("error", failure.Message)), [], null, composed.Produced, composed.Reads);
        }

        // Only overlaps that the base manifest did not already have are added.
        blockers.AddRange(Overlaps(baseText, candidate));
        if (entry == "onarim")
        {
            // Violations are kept in a variable because Orphans needs the coverage-gap paths to
            // avoid reporting the same projects twice.
            var violations = Violations(baseText, text, tree);
            blockers.AddRange(violations.Select(Coverage));
            blockers.AddRange(Orphans(baseText, text, tree, violations));
        }
        // Mismatches already present in the base map are subtracted only for whole-repo edits
        // where app is null; for a single-app edit every in-scope mismatch counts.
        blockers.AddRange(AreaChecks(project, app, areas, registry, app is null ? BaseAreas(baseText) : null));
        // Losses is empty when the registry was not measured or the base is blank or unreadable,
        // so skipping drop validation in that case leaves nothing to answer.
        losses = Losses(baseText, candidate, app is not null, registry.Areas);
        if (registry.Areas is { Measured: true } reg)
        {
            // The first invalid drop aborts the whole evaluation instead of becoming a blocker.
            var rejected = InvalidDrop(drops ?? [], losses, reg);
            if (rejected is not null)
            {
                return new Evaluation(entry, null, null, rejected, [], null, composed.Produced, composed.Reads);
            }
        }
        // A loss is marked dropped when any drop answer matches its app and scope after trimming,
        // ignoring case; drops that match no loss change nothing here.
        losses = [.. losses.Select(l => l with { Dropped = drops?.Any(d => Same(d, l)) == true })];
        var unanswered = losses.Where(l => !l.Dropped).ToList();
        // Example: two open losses web/x and api/y give one blocker saying 2 questions are
        // unanswered, with "web/x, api/y" in the text and both LossId values under subjects.
        if (unanswered is { Count: > 0 })
        {
            var owners = string.Join(", ", unanswered.Select(l => l.App + "/" + l.Scope));
            blockers.Add(ScopeApplyBlocker.Of("scope.wizard.unanswered",
                $"{unanswered.Count} cozum kaybi sorusu cevapsiz ({owners}): scope'u tasiyan "
                + "baska bir alan ekle ya da kaybi bilerek birak.", ("subjects", unanswered.Select(LossId).ToList())));
        }
        // Outcome and diff are computed even when blockers exist, so the preview still shows what
        // the edit would change.
        var outcome = Outcome(baseText, text, scopesFile, inScope);
        return new Evaluation(entry, text, ScopeManifestText.Diff(baseText, text, 2), null, blockers, outcome,
            composed.Produced, composed.Reads, composed.Removed, losses);
    }

    // Kimlik = uygulama + scope.
    internal static string LossId(ScopeWizardLossQuestion loss) => loss.App + "\n" + loss.Scope;

    /// <summary>
    /// Birakma kaydi bir soruya bagli mi. Cevaptaki bosluklar kirpilir, buyuk/kucuk harf ayrilmaz.
    /// </summary>
    private static bool Same(ScopeWizardDropChoice drop, ScopeWizardLossQuestion loss) =>
        string.Equals(drop.App?.Trim(), loss.App, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(drop.Scope?.Trim(), loss.Scope, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Birakma cevaplarinin kapisi: ayni cift iki kez cevaplanmamali, uygulama panelde modulsuz bir uygulama ya da soru
    /// kumesinde olmali ve scope bos olmamali; soru kumesinde olmayan cift icin birakma gereksizdir.
    /// </summary>
    private static ScopeText? InvalidDrop(IReadOnlyList<ScopeWizardDropChoice> drops, IReadOnlyList<ScopeWizardLossQuestion> losses,
        CodeAreaRegistryScopes registry)
    {
        // Apps of registry owners without a module; a drop for one of these is accepted as known
        // even with no matching loss, and is then rejected as unneeded.
        var owned = registry.Owners.Where(o => o.Module is null).Select(o => o.App).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keys are trimmed, lowercased pairs, so "Web/X" and " web/x " count as the same answer.
        var seen = new HashSet<(string, string)>();
        foreach (var drop in drops)
        {
            var app = drop.App?.Trim() ?? "";
            var scope = drop.Scope?.Trim() ?? "";
            string? reason;
            // A repeated pair is rejected before any other rule is checked.
            if (!seen.Add((app.ToLowerInvariant(), scope.ToLowerInvariant())))
            {
                reason = "twice";
            }
            else if ((owned.Contains(app) || losses.Any(l => Same(drop, l))) && scope.Length != 0)
            {
                // Reaching this branch needs a non-empty scope and either an owned app or a
                // matching loss; a matching loss makes the answer valid, while an owned app
                // without one is unneeded.
                reason = losses.Any(l => Same(drop, l)) ? null : "unneeded";
            }
            else
            {
                // Apps that are neither owned nor asked about, and every empty scope, end here.
                reason = "unknown";
            }
            if (reason is not null)
            {
                var why = reason switch
                {
                    "twice" => "ayni cifte iki cevap verildi",
                    "unknown" => "uygulama panelde modulsuz uygulama degil ya da scope bos",
                    _ => "bu sette cift kaybolmuyor (tasiyici var ya da cift set oncesi de cozulmuyordu)",
                };
                // Only the first failing drop is reported; later drops are not examined.
                return ScopeText.Of("scope.wizard.drop.invalid", $"'{app}/{scope}' icin birak cevabi uygulanamaz: {why}.",
                    ("app", app), ("scope", scope), ("reason", reason));
            }
        }
        // Null means every drop was accepted, which includes an empty list.
        return null;
    }

    /// <summary>
    /// Yields blockers lazily. scopeApp limits both loops to keys whose app part matches it, and
    /// baseAreas, when given, suppresses mismatches that already existed before the edit.
    /// </summary>
    private static IEnumerable<ScopeApplyBlocker> AreaChecks(string project, string? scopeApp, WorktreeAreaMap areas,
        ScopeRegistryApps registry, WorktreeAreaMap? baseAreas)
    {
        // A missing registry becomes an unmeasured report carrying the registry failure text, so
        // both cases go through the same check below.
        var measured = registry.Areas is { } reg
            ? Measure(areas, reg)
            : CodeAreaMismatchReport.NotMeasured("registry okunamadi (" + registry.Failure + ")");
        if (!measured.Measured)
        {
            // An unmeasured result yields exactly one blocker and stops, so no area or default
            // check runs on guesswork.
            yield return ScopeApplyBlocker.Of("scope.wizard.unmeasured", $"{project}: alan kontrolleri OLCULEMEDI ({measured.Failure})",
                ("what", "registry"), ("subject", project), ("error", measured.Failure));
            yield break;
        }

        // Set oncesi haritada zaten olan uyusmazliklar bu setin kapisi sayilmaz.
        HashSet<string> preexisting = baseAreas is not null && Measure(baseAreas, registry.Areas!) is { Measured: true } previous
            ? previous.Items.Select(Identity).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : [];

        // Items are matched to the base by kind and subject, ignoring case; when the base could
        // not be measured the set is empty and nothing is subtracted.
        foreach (var item in measured.Items.Where(i => !preexisting.Contains(Identity(i))))
        {
            // Only these three kinds become blockers, and only for in-scope areas; any other kind
            // is ignored.
            switch (item.Kind)
            {
                case "haritada-yolu-yok" when InScope(item.Area):
                    yield return ScopeApplyBlocker.Of("scope.wizard.area.missing", item.Text, ("area", item.Area), ("scope", item.Scope));
                    break;
                case "ortak-alan-belirsiz" when InScope(item.Area):
                    yield return ScopeApplyBlocker.Of("scope.wizard.shared.ambiguous", item.Text,
                        ("app", item.Area), ("scope", item.Scope), ("areas", item.Names));
                    break;
                case "modulde-coklu-scope" when InScope(item.Area):
                    yield return ScopeApplyBlocker.Of("scope.wizard.module.scopes", item.Text,
                        ("area", item.Area), ("scopes", item.Names));
                    break;
            }
        }

        // Default-scope checks ignore the pre-existing filter, so a bad default already in the
        // base still blocks; keys are sorted for a stable blocker order.
        foreach (var (key, uses) in areas.Uses.Where(u => InScope(u.Key)).OrderBy(u => u.Key, StringComparer.OrdinalIgnoreCase))
        {
            foreach (var use in uses)
            {
                // A default is flagged when its area has no registry owner or the owner does not
                // carry the scope; both make the comparison with true fail.
                foreach (var scope in use.DefaultFor.Where(s => registry.Areas!.Owner(use.Area)?.Carries(s) != true))
                {
                    yield return ScopeApplyBlocker.Of("scope.wizard.default.scope",
                        $"'{key}' icin '{scope}' varsayilani '{use.Area}' alanina yazili ama '{use.Area}' panelde '{scope}' tasimiyor; "
                        + $"'{key}' gorevlerinin '{scope}' fazlari o alana dusmez.",
                        ("app", key), ("area", use.Area), ("scope", scope));
                }
            }
        }

        // With no scopeApp every key is in scope; otherwise the app part of the key is compared
        // ignoring case.
        bool InScope(string key) =>
            scopeApp is null || string.Equals(WorktreeAreaKey.AppOf(key), scopeApp, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Wraps one area map in a single-map manifest set so the shared mismatch measurement can run
    /// on it alone.
    /// </summary>
    private static CodeAreaMismatchReport Measure(WorktreeAreaMap areas, CodeAreaRegistryScopes registry)
    {
        var sieve = new ProjectManifests(1, []) { AreaMaps = [new CloneAreaMap(areas)] };
        return CodeAreaMismatches.Measure(sieve, registry);
    }

    /// <summary>
    /// The newline separator keeps kind and subject from running together when compared against
    /// base mismatches.
    /// </summary>
    private static string Identity(CodeAreaMismatch item) => item.Kind + "\n" + item.Subject;

    /// Taban manifest okunamiyorsa kiyas yapilmaz.
    private static WorktreeAreaMap? BaseAreas(string baseText)
    {
        // Null here, for a blank or unparseable base, disables the pre-existing filter in
        // AreaChecks, so every mismatch counts.
        if (string.IsNullOrWhiteSpace(baseText))
        {
            return null;
        }
        try
        {
            return new WorktreeScopesFile("taban", baseText).LoadAreas();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Giren manifestin cozduklerinden hangileri cikan manifestte dusuyor? Panel olculmediyse ya da giren okunamadiysa
    /// denetlenecek bir sey yok.
    /// </summary>
    internal static IReadOnlyList<ScopeWizardLossQuestion> Losses(string baseText, WorktreeScopesFile result, bool wholeFix,
        CodeAreaRegistryScopes? registry)
    {
        // Loss detection needs a measured registry and a readable base; without either there are
        // no questions.
        if (registry is not { Measured: true } || string.IsNullOrWhiteSpace(baseText))
        {
            return [];
        }
        var before = new WorktreeScopesFile("taban", baseText);
        WorktreeAreaMap beforeAreas;
        try
        {
            beforeAreas = before.LoadAreas();
        }
        catch (JsonException)
        {
            return [];
        }
        // Candidate scopes are every scope carried by any registry owner, re-enumerated for each
        // app.
        var owned = registry.Owners.SelectMany(o => o.Scopes ?? []);
        var questions = new List<ScopeWizardLossQuestion>();
        // Only owners without a module are asked about, each app once, in case-insensitive order.
        foreach (var app in registry.Owners.Where(o => o.Module is null).Select(o => o.App)
                     .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
        {
            // Scopes the base map already defaults for this app are added, so a default that no
            // registry owner lists can still be lost.
            var discovered = beforeAreas.UsesOf(app).SelectMany(u => u.DefaultFor);
            foreach (var scope in owned.Concat(discovered).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
            {
                // A scope is lost only when it resolved to an area before the edit and resolution
                // is rejected after it; scopes that did not resolve before, or still resolve,
                // produce no question.
                var it = PhaseAreaResolver.Resolve(before, app, null, scope, registry);
                if (it.Area is { } area)
                {
                    var now = PhaseAreaResolver.Resolve(result, app, null, scope, registry);
                    if (now.Rejected)
                    {
                        questions.Add(Lost(app, scope, area, now, wholeFix));
                    }
                }
            }
        }
        WorktreeAreaMap afterAreas;
        try
        {
            afterAreas = result.LoadAreas();
        }
        catch (JsonException)
        {
            // An unreadable result still returns the route losses found so far, skipping only the
            // name losses.
            return questions;
        }
        questions.AddRange(NameLosses(beforeAreas, afterAreas, registry));
        return questions;
    }

    /// <summary>
    /// Set oncesi haritada adlanan ama set sonrasi hicbir anahtarin adlamadigi ve panelde sahibi olmayan uygulama ya da
    /// modul icin yalnizca birakilabilen bir soru uretir.
    /// </summary>
    private static IEnumerable<ScopeWizardLossQuestion> NameLosses(WorktreeAreaMap before, WorktreeAreaMap after, CodeAreaRegistryScopes reg)
    {
        // Apps come from the base map's app list and the app part of its legacy keys; "*" is
        // skipped, as are apps the result still names or the registry owns.
        var apps = before.Apps.Concat(before.LegacyKeys.Select(WorktreeAreaKey.AppOf)).Where(a => a != "*" && !after.Names(a) && reg.Owner(a) is null)
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var app in apps)
        {
            // Only the naming keys that the result no longer holds are listed in the question.
            yield return NameLost(app, "app", NamingKeys(before, app).Where(k => !Holds(after, k)).ToList());
        }

        // A module is reported on its own only when its app was not already reported, so a removed
        // app yields one question rather than one per module.
        var modules = before.Areas.Values
            .Where(a => a.Module is not null && !after.Areas.ContainsKey(a.Key) && reg.Owner(a.Key) is null && !apps.Contains(a.App, StringComparer.OrdinalIgnoreCase))
            .Select(a => a.Key).Order(StringComparer.OrdinalIgnoreCase);
        foreach (var key in modules)
        {
            yield return NameLost(key, "module", [key]);
        }
    }

    /// <summary>Haritada uygulamayi adlayan anahtarlar: alan anahtarlari, kullanim anahtari ve eski anahtar.</summary>
    private static IEnumerable<string> NamingKeys(WorktreeAreaMap map, string app) =>
        map.Areas.Keys.Where(k => string.Equals(WorktreeAreaKey.AppOf(k), app, StringComparison.OrdinalIgnoreCase))
            .Concat(map.Uses.Keys.Where(k => string.Equals(k, app, StringComparison.OrdinalIgnoreCase)))
            .Concat(map.LegacyKeyOf(app) is { } legacy ? [legacy] : [])
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A key survives when it is still an area key, a use key, or has a legacy key in the map.
    /// </summary>
    private static bool Holds(WorktreeAreaMap map, string key) =>
        map.Areas.ContainsKey(key) || map.Uses.ContainsKey(key) || map.LegacyKeyOf(key) is not null;

    /// <summary>
    /// Name losses carry scope "*" and drop-only options, so the only valid answer is a drop naming
    /// the subject with scope "*".
    /// </summary>
    private static ScopeWizardLossQuestion NameLost(string subject, string kind, IReadOnlyList<string> keys)
    {
        var names = string.Join(", ", keys.Select(k => $"'{k}'"));
        var thing = kind == "module" ? $"'{subject}' modulu" : $"'{subject}' uygulamasi";
        var detail = ScopeText.Of("scope.wizard.app.lost", $"{thing} set oncesi haritada {names} ile adlaniyor, set sonrasi "
            + "hicbir anahtar onu adlamiyor ve panelde canli sahip degil (registry'de yok ya da emekli): onu tasiyan acik "
            + "gorevlerin fazlari dagitimda klon ve alan bulamaz, baska hicbir yuzey onlari adlamaz. Silmeyi geri al ya da "
            + "kaybi bilerek birak.",
            ("app", subject), ("kind", kind), ("keys", keys));
        return new ScopeWizardLossQuestion(subject, "*", names, "map-name", "turn.phase.area.registry.missing",
            ScopeWizardLossOptions.DropOnly, false, detail);
    }

    /// <summary>
    /// The reason text follows the source of the pre-edit area (app route, shared area, or the area
    /// itself), and wholeFix picks the suggested remedy; all answer options are offered, unlike
    /// name losses.
    /// </summary>
    private static ScopeWizardLossQuestion Lost(string app, string scope, PhaseArea area, PhaseAreaResolution now, bool wholeFix)
    {
        var why = area.Source switch
        {
            "app-route" => $"'{app}' icin '{scope}' eslemesi ('{area.Key}') kalkiyor",
            "shared" => $"ortak alan '{area.Key}' kalkiyor",
            _ => $"'{area.Key}' alani kalkiyor",
        };
        var way = wholeFix
            ? $"Tum repo icin ac (kapsam disi paylasilan isaret orada yazilir) ya da '{app}' kullandigi alanlara '{scope}' tasiyan paylasilan bir alan ekle."
            : $"'{scope}' scope'unu tasiyan bir alani paylasilan isaretle ve '{app}' kullandigi alanlara ekle.";
        var detail = ScopeText.Of("scope.wizard.area.lost",
            $"'{app}' uygulamasinin '{scope}' fazi set oncesi {area.Describe()} ile cozuluyor, set sonrasi dagitilmaz: {why} ve "
            + $"yerine kullanim listesi yazilmiyor ({now.Code}). Baska tasiyici: {way} Ya da kaybi bilerek birak.",
            ("app", app), ("scope", scope), ("before", area.Describe()), ("source", area.Source), ("reason", now.Code),
            ("fix", wholeFix ? "whole" : "common"));
        return new ScopeWizardLossQuestion(app, scope, area.Describe(), area.Source, now.Code, ScopeWizardLossOptions.All, false, detail);
    }

    /// <summary>
    /// Sonuc manifestinde taban manifestte olmayan yeni kesit cakismalari.
    /// </summary>
    private static IReadOnlyList<ScopeApplyBlocker> Overlaps(string baseText, WorktreeScopesFile result)
    {
        // A base that fails to parse counts as having no overlaps, so every overlap in the result
        // is new.
        IReadOnlyList<string> before;
        try
        {
            before = new WorktreeScopesFile("taban", baseText).ConeOverlaps();
        }
        catch (JsonException)
        {
            before = [];
        }
        var after = result.ConeOverlaps();
        // Overlap strings are compared ordinally, and all new ones go into a single blocker.
        var added = after.Except(before, StringComparer.Ordinal).ToList();
        return added.Count == 0 ? [] : [ScopeApplyBlocker.Of("scope.wizard.cone.overlap", ScopeEdits.ConeOverlapText(added),
            ("overlaps", added))];
    }

    /// <summary>
    /// Kapsam sentinel'i bu duzenlemeyle yeni bosluk uretiyor mu? Iki manifestin kapsamasi ayni agac uzerinde olculur;
    /// yeni kapsanmayan grup ya da artan kapsanmayan proje sayisi bosluk sayilir.
    /// </summary>
    internal static IReadOnlyList<ScopeText> Violations(string baseText, string resultText, IBuildTreeView tree)
    {
        // Without a readable file list coverage cannot be measured; this is returned as a
        // violation instead of passing.
        if (tree.Files is null)
        {
            return [ScopeText.Of("scope.outcome.split.tree.unmeasured", $"kapsama OLCULEMEDI: serit agaci okunamadi ({tree.FilesAbsence}); "
                + "duzenlemenin yeni bosluk uretmedigi dogrulanamadi", ("absence", tree.FilesAbsence))];
        }
        WorktreeScopeCoverage before;
        WorktreeScopeCoverage after;
        try
        {
            before = new WorktreeScopesFile("taban", baseText).Coverage(tree);
            after = new WorktreeScopesFile("sonuc", resultText).Coverage(tree);
        }
        catch (Exception failure) when (failure is JsonException || ExpectedFailures.IsExpected(failure))
        {
            return [ScopeText.Of("scope.outcome.split.coverage.unmeasured", $"kapsama OLCULEMEDI ({failure.Message}); "
                + "duzenlemenin yeni bosluk uretmedigi dogrulanamadi", ("error", failure.Message))];
        }
        var known = before.Groups.Select(g => g.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = after.Groups.Where(g => !known.Contains(g.Path)).ToList();
        // Example: before has 3 uncovered projects under "lib", after has 5 under "lib" and
        // "tools"; "tools" is new and 5 > 3, so a gap names "tools". A rising count with no new
        // group still reports a gap, with an empty path list.
        return added.Count == 0 && after.Projects <= before.Projects ? [] :
        [
            ScopeText.Of("scope.outcome.split.coverage.gap",
                $"kapsama sentinel'i yeni bosluk uretti ({before.Projects} -> {after.Projects} kapsanmayan proje): "
                + string.Join(", ", added.Select(g => $"{g.Path} ({g.Projects} proje)")),
                ("before", before.Projects), ("after", after.Projects), ("paths", added.Select(g => g.Path).ToList())),
        ];
    }

    /// <summary>Set oncesi bir kaydin kokunde olan, set sonrasi hicbir kokte olmayan ve beyansiz kalan projeler.</summary>
    internal static IReadOnlyList<ScopeApplyBlocker> Orphans(string baseText, string resultText, IBuildTreeView tree, IReadOnlyList<ScopeText> violations)
    {
        // With no tree, no base roots, or an unreadable result there is nothing to compare; a
        // blank result gives an empty holder list, so every base root can become orphaned.
        if (tree.Files is not { } files || Holders(baseText) is not { Count: > 0 } before || Holders(resultText) is not { } after)
        {
            return [];
        }
        var candidate = new WorktreeScopesFile("sonuc", resultText);
        // Prefixes declared unowned or always loaded count as deliberate and exempt their
        // projects.
        var declared = candidate.Unowned().Select(d => d.Prefix)
            .Concat(candidate.AlwaysLoaded().Select(s => s.Prefix)).ToList();
        // Paths already reported as coverage gaps are excluded so the same projects are not
        // reported again here.
        var reported = violations.Where(v => v.Code == "scope.outcome.split.coverage.gap")
            .SelectMany(v => v.Params.GetValueOrDefault("paths") as IEnumerable<string> ?? []).ToList();
        // A project is orphaned when no result root, declaration or reported gap covers it but
        // some base root does. It is attributed to the longest base root covering it, and projects
        // are grouped per root.
        return files.Where(IsProjectManifest).Select(RepoPaths.Relative).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(p => !after.Any(h => RepoPaths.Covers(h.file, p))
                && !declared.Any(d => RepoPaths.Covers(d, p))
                && !reported.Any(r => RepoPaths.Covers(r, p)))
            .Select(p => (path: p, root: before.Where(h => RepoPaths.Covers(h.file, p)).Select(h => h.file).OrderByDescending(r => r.Length).FirstOrDefault()))
            .Where(x => x.root is not null)
            .GroupBy(x => x.root!, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Several holders can share one root, so every holder name is listed, deduplicated
                // and sorted.
                var keys = before.Where(h => string.Equals(h.file, g.Key, StringComparison.OrdinalIgnoreCase)).Select(h => h.holder)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
                // Example: base holder web has cone src/web and the result drops it;
                // src/web/a/a.csproj and src/web/b/b.csproj give one blocker for src/web with 2
                // projects and key web.
                return ScopeApplyBlocker.Of("scope.wizard.code.orphaned",
                    $"{g.Key} ({g.Count()} proje) set oncesi '{string.Join("', '", keys)}' kaydinin koku, set sonrasi hicbir alanin kokunde "
                    + "degil ve beyansiz: dizini bir alanin koku yap ya da bilerek $unowned beyan et.",
                    ("path", g.Key), ("keys", keys), ("projects", g.Count()));
            }).ToList();
    }

    /// <summary>Manifestteki her kaydin adi ve kesit kokleri; manifest nesne degilse ya da okunamazsa null.</summary>
    private static List<(string holder, string file)>? Holders(string text)
    {
        // Blank text yields an empty list rather than null, so a blank base makes Orphans return
        // nothing, and a blank result means no roots remain.
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }
        try
        {
            using var doc = JsonDocument.Parse(text);
            // A non-object root returns null, which makes Orphans skip the check.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            var holders = new List<(string, string)>();
            foreach (var top in doc.RootElement.EnumerateObject())
            {
                // Keys starting with '$' and keys whose value is not an object hold no cones here
                // and are skipped.
                if (!top.Name.StartsWith('$') && top.Value.ValueKind == JsonValueKind.Object)
                {
                    // A key containing '/' or an object with any known area field is one entry
                    // itself; otherwise each object-valued child is an entry. All of them are
                    // recorded under the top-level key's name.
                    var entries = top.Name.Contains('/') || top.Value.EnumerateObject().Any(f => AreaFields.Contains(f.Name))
                        ? [top.Value]
                        : top.Value.EnumerateObject().Where(f => f.Value.ValueKind == JsonValueKind.Object).Select(f => f.Value).ToList();
                    foreach (var entry in entries)
                    {
                        if (ScopeWizardComposer.Member(entry, "cone") is { ValueKind: JsonValueKind.Array } cone)
                        {
                            // Only string cone items are taken, and items that become an empty
                            // relative path are dropped.
                            holders.AddRange(cone.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                                .Select(e => RepoPaths.Relative(e.GetString())).Where(r => r.Length > 0)
                                .Select(r => (top.Name, r)));
                        }
                    }
                }
            }
            return holders;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Turns a coverage violation into a blocker under scope.wizard.coverage, naming the parameters
    /// Violations may set so they are carried along.
    /// </summary>
    internal static ScopeApplyBlocker Coverage(ScopeText violation) =>
        ScopeApplyBlockers.Wrapping("scope.wizard.coverage", "violation", violation,
            "absence", "error", "before", "after", "paths");

    private static ScopeEditOutcome Outcome(string baseText, string text, string scopesFile, HashSet<string>? inScope)
    {
        var outcome = ScopeEditOutcomes.Of(baseText, text, null, scopesFile);
        // With no inScope set nothing is marked out of scope; otherwise a record is out of scope
        // when its app part is missing from the set, using the set's own comparer.
        return outcome with { Affected = [.. outcome.Affected.Select(c =>
            c with { OutOfScope = inScope is not null && !inScope.Contains(WorktreeAreaKey.AppOf(c.Record)) })] };
    }

    /// <summary>
    /// Error is set only on the early-failure paths, where Text, Diff and Outcome are null and
    /// Blockers is empty; Removed and Losses are filled only on the full path.
    /// </summary>
    public sealed record Evaluation(string Entry, string? Text, string? Diff, ScopeText? Error,
        IReadOnlyList<ScopeApplyBlocker> Blockers, ScopeEditOutcome? Outcome,
        IReadOnlyList<string>? Produced = null, ScopeWizardPreviewReads? Reads = null,
        IReadOnlyList<string>? Removed = null, IReadOnlyList<ScopeWizardLossQuestion>? Losses = null);
}
