/*
 * Builds the data for an app's area wizard form from three inputs: the registry of code areas, the
 * area-map text, and the HEAD tree. Lay is the core. It checks each input and then, for every area
 * key, works out a root, its read rows, its build steps and its ungated prefixes, along with
 * shared-area uses, default questions, use candidates and blockers. Callers are expected to take
 * the read rows from Probes first, search them outside this class, and pass the findings to
 * Measure as evidence keyed by area key and path. Measure pairs that evidence with the rows and
 * lists the open subjects. When nothing is open, it also attaches each area's composed record.
 */
using System.Text.Json;

using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Paths;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Uygulamanın alanı için bir sihirbaz katının güncel kaydı.
/// </summary>
public static class ScopeAppWizard
{
    /// <summary>
    /// A project whose package references include this name is suggested as a test step instead of
    /// a build step.
    /// </summary>
    private const string TestSdkPackage = "Microsoft.NET.Test.Sdk";

    /// <summary>
    /// Uygulamanın alanlarındaki okuma satırlarının adayları.
    /// </summary>
    public static IReadOnlyList<ScopeAppWizard.Probe> Probes(ScopeAppWizard.Input input) =>
        Lay(input, null).Keys.SelectMany(k => k.Reads).ToList();

    /// <summary>
    /// Sunucu katının alan formu için gerçek okuma — uygulamanın kayıtları, o alanlara
    /// giden cone kökleri, her kökün altında HEAD ağacının gerçek dosya listesi.
    /// </summary>
    public static ScopeAppWizardResult Measure(
        ScopeAppWizard.Input input,
        string checkoutPath,
        string head,
        DateTimeOffset at,
        IReadOnlyDictionary<(string Scope, string Path), Evidence> evidence)
    {
        // Null root answers and no use answers, so the form shows only what is already stored.
        // Root or use answers reach Lay only through its internal callers.
        var layout = Lay(input, null);
        if (layout.Unmeasured is { } why)
            return Unmeasured(input.Project, input.App, checkoutPath, head, at, why);

        // For each area key, the evidence lookup uses the same (key, path) pair that Probes
        // produced. A path with no search result gets null evidence, and Row then reports it as
        // unmeasured.
        var allAreas = layout.Keys.Select(k => new ScopeAppWizardArea(
            k.Key, k.Root, Children(input.Tree, k.Root.Path), k.Steps,
            k.Reads.Select(r => Row(r, evidence.GetValueOrDefault((r.Key, r.Path)))).ToList(), k.Ungated,
            Removes(k))).ToList();
        // Composition runs only when the form has nothing left to answer. Any root question, read
        // without proof, conflicting step, default question or blocker leaves every area with the
        // Record it was built with.
        var subjects = Subjects(layout, allAreas);
        if (subjects.Count == 0 && layout.Blockers.Count == 0)
        {
            // The composer receives the form's own preselections as if they were answers. If it
            // returns text, that text is JSON, and each area gets the object stored under its key.
            var composition = ScopeWizardComposer.ComposeApp(Preselected(input, allAreas, layout), input, evidence);
            if (composition.Result.Text is { } text)
                allAreas = allAreas.Select(a => a with { Record = RecordOf(text, a.Key) }).ToList();
        }

        // A null reason marks the result as measured, unlike the result that Unmeasured builds.
        return new ScopeAppWizardResult(
            input.Project, input.App, checkoutPath, head, at, null,
            layout.PanelScopes, layout.Migrated, allAreas,
            new ScopeAppWizardUses(layout.Uses, layout.Defaults, layout.Candidates),
            subjects, layout.Blockers);
    }

    /// <summary>
    /// Okunamadığını söyleyen result — yüzeyler boş.
    /// </summary>
    public static ScopeAppWizardResult Unmeasured(string project, string app,
        string checkoutPath, string head, DateTimeOffset at, ScopeText why) =>
        new(project, app, checkoutPath, head, at, why,
            [], false, [],
            new ScopeAppWizardUses([], [], []), [], []);

    /// <summary>Okunan kanıtın alanda biriktirilmiş haliyle buluşturulmuş satırı.</summary>
    internal static ScopeAppWizardRead Row(ScopeAppWizard.Probe probe, Evidence? found) =>
        probe.Inert
            ? new(probe.Path, "etkisiz", ScopeText.Of(
                "scope.wizard.read.inert",
                $"{probe.Path}: alanin koku ({probe.Root}) icinde; kok zaten agacta, satir duser",
                ("key", probe.Key), ("path", probe.Path), ("root", probe.Root)), false, found?.Source, found?.LastMove)
            : probe.Graph.Count > 0
                ? new(probe.Path, "kanitli", ScopeText.Of(
                    "scope.wizard.read.proven.graph",
                    $"{probe.Path}: adim grafi okuyor ({string.Join(", ", probe.Graph)})",
                    ("key", probe.Key), ("path", probe.Path), ("graph", probe.Graph)), true, found?.Source, found?.LastMove)
            : found?.Readers is { Count: > 0 } readers
                ? new(probe.Path, "kanitsiz", ScopeText.Of(
                    "scope.wizard.read.proven.code",
                    $"{probe.Path}: kok .cs dosyalarinda yolun metni geciyor " +
                    $"({string.Join(", ", readers)}); metin okuma kaniti degil, satir tutulmaya on-secili",
                    ("key", probe.Key), ("path", probe.Path), ("readers", readers)), true, found!.Source, found.LastMove)
            : found?.Readers is null
                ? new(probe.Path, "kanitsiz", ScopeText.Of(
                    "scope.wizard.read.unmeasured",
                    $"{probe.Path}: okuyucu aramasi OLCULEMEDI ({found?.Error ?? "arama kosmadi"}); satir tutulmaya on-secili",
                    ("key", probe.Key), ("path", probe.Path), ("error", found?.Error)), true, found?.Source, found?.LastMove)
                : new(probe.Path, "kanitsiz", ScopeText.Of(
                    "scope.wizard.read.unproven",
                    $"{probe.Path}: okuyan kod ya da adim bulunamadi; isaretsiz birakilirsa kaldirilir",
                    ("key", probe.Key), ("path", probe.Path)), false, found!.Source, found.LastMove);

    /// <summary>
    /// Formun cevap bekleyen konuları: kökü olmayan alanlar, kanıtsız okumalar,
    /// çatışan adımlar ve varsayılan soruları.
    /// </summary>
    internal static IReadOnlyList<ScopeWizardSubject> Subjects(
        ScopeAppWizard.Layout layout, IReadOnlyList<ScopeAppWizardArea> areas)
    {
        // The order is per area: a missing root comes first, then its reads without proof, then
        // its conflicting steps. All default questions follow after the last area.
        var subjects = new List<ScopeWizardSubject>();
        foreach (var area in areas)
        {
            if (area.Root.Path is null)
                subjects.Add(new ScopeWizardSubject(area.Key, "kok"));
            // Row gives the state "kanitsiz" to three cases: a text match in code, a search that
            // could not run, and no reader found. All three become subjects, with ids of the form
            // "key\npath".
            subjects.AddRange(area.Reads
                .Where(r => r.State == "kanitsiz")
                .Select(r => new ScopeWizardSubject($"{area.Key}\n{r.Path}", "okuma")));
            subjects.AddRange(area.Steps
                .Where(s => s.Conflict is not null)
                .Select(s => new ScopeWizardSubject(StepId(area.Key, s), "adim")));
        }
        // Default questions are keyed by scope alone, with no area prefix.
        subjects.AddRange(layout.Defaults.Select(d => new ScopeWizardSubject(d.Scope, "varsayilan")));
        return subjects;
    }

    /// <summary>
    /// Joins the parts with newlines. A null script becomes an empty segment, so StepId("k", "K",
    /// "a.sln", null, "Windows") gives "k\nK\na.sln\n" with no host segment. The host segment
    /// appears only when HostOf keeps the host, so a "windows" or blank host gives the same id as
    /// no host.
    /// </summary>
    internal static string StepId(string key, string kind, string target, string? script, string? host = null)
    {
        var hostId = HostOf(host);
        return hostId is null ? $"{key}\n{kind}\n{target}\n{script}" : $"{key}\n{kind}\n{target}\n{script}\n{hostId}";
    }

    /// <summary>
    /// Builds the id from a step row's own fields, so subject ids and composer choices agree on the
    /// same step.
    /// </summary>
    internal static string StepId(string key, ScopeAppWizardStep step) =>
        StepId(key, step.Kind, step.Target, step.Script, step.Host);

    /// <summary>Varsayılan ev (windows) ya da boş ev yazılmaz; diğerleri küçük harfle döner.</summary>
    internal static string? HostOf(string? host) =>
        string.IsNullOrWhiteSpace(host) || string.Equals(host.Trim(), "windows", StringComparison.OrdinalIgnoreCase)
            ? null : host.Trim().ToLowerInvariant();

    /// <summary>
    /// Formun ön seçimlerinden kurulan istek.
    /// </summary>
    private static ScopeAppWizardRequest Preselected(
        ScopeAppWizard.Input input,
        IReadOnlyList<ScopeAppWizardArea> areas,
        ScopeAppWizard.Layout layout) =>
        new(input.Project, input.App, [],
            areas.SelectMany(a => a.Reads.Where(r => r.State == "kanitsiz")
                .Select(r => new ScopeAppWizardReadChoice(a.Key, r.Path, r.Keep))).ToList(),
            areas.SelectMany(a => a.Steps.Where(s => s.Conflict is not null)
                .Select(s => new ScopeAppWizardStepChoice(a.Key, s.Kind, s.Target, s.Script, s.Preselected, null, s.Host))).ToList(),
            layout.Defaults.Where(d => d.Preselected is not null)
                .Select(d => new ScopeAppWizardDefaultChoice(d.Scope, d.Preselected!)).ToList());

    /// <summary>
    /// Birleştirilmiş metinde anahtarın (büyük/küçük harf duyarsız) nesne değeri.
    /// </summary>
    private static string? RecordOf(string text, string key)
    {
        // Parse throws JsonException on malformed text. EnumerateObject throws when the root is
        // not an object.
        using var doc = JsonDocument.Parse(text);
        // Picks the first property whose name equals the key, ignoring case. With no match,
        // FirstOrDefault returns a default property, so the check below returns null.
        var property = doc.RootElement.EnumerateObject()
            .FirstOrDefault(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
        // The raw text is copied out as a string before the document is disposed. Values that are
        // not objects, such as strings or arrays, give null.
        return property.Value.ValueKind == JsonValueKind.Object ? property.Value.GetRawText() : null;
    }

    /// <summary>
    /// Taşınan süzmelerin <c>$unowned</c> satırları.
    /// </summary>
    private static IReadOnlyList<string> Removes(ScopeAppWizard.KeyLayout key) =>
        key.Ungated.Where(u => u.Moved).Select(u => $"$unowned {u.Prefix}").ToList();

    /// <summary>
    /// Kökün altındaki birinci düzey çocuklar ve altlarındaki dosya sayısı.
    /// </summary>
    private static IReadOnlyList<ScopeAppWizardChild> Children(IBuildTreeView tree, string? root)
    {
        // No root, or a tree whose file list could not be read, yields no children.
        if (root is null || tree.Files is not { } files) return [];
        // Keeps only files strictly under the root and groups them by their first segment below
        // it. With root "src/app", the file "src/app/a/b.cs" falls into "src/app/a", which is
        // marked as a directory. The file "src/app/x.cs" is its own group of one and is marked as
        // a file.
        return files
            .Select(RepoPaths.Relative)
            .Where(f => RepoPaths.Covers(root, f) && f.Length > root.Length)
            .GroupBy(f =>
            {
                // The search starts one character past the root, which skips the separator after
                // the root.
                var end = f.IndexOf('/', root.Length + 1);
                return f[..(end > 0 ? end : f.Length)];
            }, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ScopeAppWizardChild(g.Key,
                g.Count() > 1 || !string.Equals(g.Key, g.First(), StringComparison.OrdinalIgnoreCase), g.Count()))
            .OrderBy(c => c.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Root answers override the root of matching keys, and use answers are applied to the use
    /// rows. Each early return yields Layout.Failed, which has empty lists and a reason. This
    /// happens when the registry is missing or not measured, when the app is not a module-less
    /// owner, when the tree has no file list, or when the map JSON cannot be parsed.
    /// </summary>
    internal static Layout Lay(
        Input input, IReadOnlyList<ScopeAppWizardRootChoice>? roots, IReadOnlyList<ScopeAppWizardUseChoice>? uses = null)
    {
        var app = input.App;
        // A null registry also fails here, because the pattern requires a non-null object with
        // Measured set to true.
        if (input.Registry is not { Measured: true } registry)
            return Layout.Failed(app, ScopeText.Of("scope.wizard.unmeasured",
                $"{input.Project}: registry okunamadi ({input.Registry?.Failure}); uygulamanin alanlari OLCULEMEDI",
                ("what", "registry"), ("subject", input.Project), ("error", input.Registry?.Failure)));
        var owner = registry.Owner(app);
        // An owner record that carries a Module is itself a module, not an app, and gets no
        // wizard.
        if (owner is null || owner.Module is not null)
            return Layout.Failed(app, ScopeText.Of("scope.wizard.edit.outside",
                $"{app}: panelde modulsuz duzey uygulama degil", ("record", app), ("app", app)));
        if (input.Tree.Files is null)
            return Layout.Failed(app, ScopeText.Of("scope.wizard.unmeasured",
                $"{app}: HEAD agaci okunamadi ({input.Tree.FilesAbsence})",
                ("what", "tree"), ("subject", app), ("error", input.Tree.FilesAbsence)));

        WorktreeAreaMap areas;
        IReadOnlyList<WorktreeScopeUnownedDeclaration> unowned;
        IReadOnlyList<WorktreeScopeRecordSteps> coverage;
        // Only JsonException is turned into an unmeasured layout. Any other failure from the
        // scopes file propagates to the caller.
        try
        {
            // Blank map text means no scopes file. The map is then empty, and there are no unowned
            // declarations and no step coverage.
            areas = input.File?.LoadAreas() ?? WorktreeAreaMap.Empty;
            unowned = input.File?.Unowned() ?? [];
            coverage = input.File?.StepCoverage(input.Tree) ?? [];
        }
        catch (JsonException error)
        {
            return Layout.Failed(app, ScopeText.Of("scope.wizard.unmeasured",
                $"{app}: harita cozulemedi ({error.Message})",
                ("what", "manifest"), ("subject", app), ("error", error.Message)));
        }

        var modules = registry.ModulesOf(app);
        // An app with modules gets one key per module, sorted ignoring case. Otherwise the app
        // owner's key is the only key.
        var keys = modules.Count > 0 ? modules.Select(m => m.Key).Order(StringComparer.OrdinalIgnoreCase).ToList() : [owner.Key];
        // Cone paths of other apps. Roots and root candidates that cover one of them are refused.
        var taken = Taken(areas, app);

        // Collects step-graph evidence for this app's areas. A read path that appears here is
        // shown as proven by the graph.
        var probes = ScopeWizardReading.Probes(
            areas.Areas.Values.Where(a => Same(a.App, app)).Select(a => a.AsMatch()).ToList(), coverage, app);

        var layouts = keys.Select(key =>
        {
            // A key with no map entry leaves the area null, so its reads, plan steps and ungated
            // lists start empty.
            areas.Areas.TryGetValue(key, out var area);
            // Only the first root answer whose key matches, ignoring case, is used.
            var root = Root(input, key, area, taken, modules.Count > 0,
                roots?.FirstOrDefault(r => Same(r.Key, key))?.Root);
            // Read paths come from the area's closure and are made relative, stripped of empty
            // paths and de-duplicated. A path under the root is inert. Graph lists the graph
            // evidence for the same key and path, de-duplicated.
            var reads = (area?.Entry.Closure ?? [])
                .Select(RepoPaths.Relative).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(p => new ScopeAppWizard.Probe(key, p, root.Path,
                    Inert: root.Path is { } rp && RepoPaths.Covers(rp, p),
                    Graph: probes.Where(x => Same(x.Record, key) && Same(x.Path, p))
                        .SelectMany(x => x.Graph).Distinct(StringComparer.OrdinalIgnoreCase).ToList()))
                .ToList();
            var steps = Steps(key, input.Tree, root.Path, area?.Entry.Plan?.Steps ?? []);
            // The area's own ungated entries are kept with Moved false. Unowned declarations that
            // are not materialized and lie under the root are added with Moved true. DistinctBy
            // keeps the first entry per prefix, so an own entry wins over a moved one. Only moved
            // entries become "$unowned prefix" lines in Removes.
            var ungated = (area?.Entry.Ungated ?? []).Select(u => new ScopeAppWizardUngated(u.Prefix, u.Gate, false))
                .Concat(unowned.Where(d => !d.Materialize && root.Path is not null
                        && RepoPaths.Covers(root.Path, d.Prefix))
                    .Select(d => new ScopeAppWizardUngated(RepoPaths.Relative(d.Prefix), d.Gate, true)))
                .DistinctBy(u => u.Prefix, StringComparer.OrdinalIgnoreCase).ToList();
            return new ScopeAppWizard.KeyLayout(key, root, area, steps, reads, ungated);
        }).ToList();

        // Use answers are applied here. Defaults and Candidates below therefore see the uses after
        // answers, so adding a use can create a new default question.
        var usesRows = Uses(app, areas, uses);
        var blockers = new List<ScopeAppWizardBlocker>();

        // A legacy key in the map is the only blocker added here. Any blocker stops Measure from
        // composing.
        var legacyKey = areas.LegacyKeyOf(app);
        if (legacyKey is not null)
            blockers.Insert(0, new ScopeAppWizardBlocker(legacyKey, "$proje", ScopeText.Of("scope.wizard.legacy.key",
                $"{app}: haritada eski '{legacyKey}' anahtari var; once Proje sihirbazinda " +
                $"silinir, sonra alan yazilir.",
                ("app", app), ("key", legacyKey))));

        // Panel scopes are the union of the module scopes, or the owner's scopes when there are no
        // modules.
        var add = modules.Count > 0 ? modules.SelectMany(m => m.Scopes ?? []) : owner.Scopes ?? [];
        var panelScopes = add.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Stale lists this app's map areas whose key is no longer a registry key. Migrated is true
        // only when every registry key has a map entry. Candidates receive the project references
        // read under the keys' roots.
        return new ScopeAppWizard.Layout(app, layouts,
            areas.Areas.Values.Where(a => Same(a.App, app) && !keys.Contains(a.Key, StringComparer.OrdinalIgnoreCase))
                .Select(a => a.Key).ToList(),
            usesRows, Defaults(app, usesRows, areas, registry),
            Candidates(app, usesRows, areas, registry, ReadReferences(input.Tree, layouts)), blockers,
            panelScopes, keys.All(areas.Areas.ContainsKey), taken, null);
    }

    /// <summary>
    /// Başka uygulamaların paylaşılan alanları, kullanım adayı olarak.
    /// </summary>
    private static IReadOnlyList<ScopeAppWizardUseCandidate> Candidates(
        string app, IReadOnlyList<ScopeAppWizardUse> used, WorktreeAreaMap areas,
        CodeAreaRegistryScopes registry, AppReferences references) =>
        areas.Areas.Values
            .Where(a => a.IsCommon && !Same(a.App, app))
            .OrderBy(a => a.Key, StringComparer.OrdinalIgnoreCase)
            .Select(a => new ScopeAppWizardUseCandidate(
                a.Key, a.Sharing?.Label, a.Sharing?.About,
                registry.Owner(a.Key)?.Scopes?.ToList() ?? [],
                used.Any(u => Same(u.Area, a.Key)), ReferenceTo(a, references)))
            .ToList();

    /// <summary>Başka uygulamaların alanlarının cone yolları.</summary>
    private static IReadOnlyList<(string App, string Path)> Taken(WorktreeAreaMap areas, string app) =>
        areas.Areas.Values.Where(a => !Same(a.App, app))
            .SelectMany(a => a.Entry.Cone.Select(c => (a.App, Path: RepoPaths.Relative(c))))
            .Where(t => t.Path.Length > 0).Distinct().ToList();

    /// <summary>
    /// Alanın kayıtlı adımları; hiç yoksa kökteki birimlerden önerilen adımlar.
    /// </summary>
    private static IReadOnlyList<ScopeAppWizardStep> Steps(
        string key, IBuildTreeView tree, string? root, IEnumerable<BuildStepSpec> current)
    {
        // Recorded plan steps come first. A step that repeats an earlier row's kind, target
        // (ignoring case), script and host is skipped.
        var rows = new List<ScopeAppWizardStep>();
        foreach (var spec in current)
        {
            var (kind, target, script) = Wire(spec);
            // Finds the host name by searching BuildStepHostNames.All for the step's value. First
            // throws when no name maps to that value. HostOf then folds "windows" into null.
            var host = HostOf(BuildStepHostNames.All.First(h => h.Value == spec.Host).Key);
            if (rows.Any(r => r.Kind == kind && Same(r.Target, target) && r.Script == script && r.Host == host))
                continue;
            var reporters = ScopeAppWizardReporters.Of(spec);
            // A step that fails the tree check gets a question asking whether to remove it and
            // becomes a subject. A step that passes gets no question.
            var conflict = ScopeWizardSteps.Check(spec, tree);
            rows.Add(conflict is not null
                ? new ScopeAppWizardStep(kind, target, script, true, false,
                    ScopeText.Of("scope.wizard.step.broken", $"{conflict.Text} Adim kaldirilsin mi?",
                        ("key", key), ("kind", kind), ("target", target), ("script", script),
                        ("check", conflict.Code)),
                    false, reporters, host)
                : new ScopeAppWizardStep(kind, target, script, true, true, null, true, reporters, host));
        }
        // Suggestions are made only when the area has no recorded steps and has a root.
        if (rows.Count > 0 || root is null) return rows;

        var files = (tree.Files ?? [])
            .Select(RepoPaths.Relative).Where(f => RepoPaths.Covers(root, f))
            .Order(StringComparer.OrdinalIgnoreCase).ToList();
        // Solutions take precedence over projects. With one solution under the root, the
        // suggestions are a build step and a test step on that solution. Without solutions, each
        // project gets a single step: a test step if it references the test SDK, a build step
        // otherwise.
        var solutions = files.Where(BuildStepGraph.IsSolution).ToList();
        var suggested = solutions.Count > 0
            ? solutions.SelectMany(s => new[]
            {
                new BuildStepSpec(BuildStepKind.DotnetBuild, s),
                new BuildStepSpec(BuildStepKind.DotnetTest, s),
            })
            : files.Where(BuildStepGraph.IsProject).Select(p => new BuildStepSpec(
                TestSdk(tree, p) ? BuildStepKind.DotnetTest : BuildStepKind.DotnetBuild, p));
        // Each package file adds npm "build" and "test" scripts in its directory. So a root
        // holding one solution and one package file in "app/web" yields four candidates.
        var unit = suggested.Concat(files.Where(ScopeWizardAreas.IsPackage).SelectMany(p =>
            new[] { "build", "test" }.Select(script => new BuildStepSpec(
                BuildStepKind.NpmScript, BuildStepGraph.Parent(p), script))));
        // A suggestion is kept only if the tree check finds no conflict with it.
        foreach (var spec in unit.Where(spec => ScopeWizardSteps.Check(spec, tree) is null))
        {
            var (kind, target, script) = Wire(spec);
            rows.Add(new ScopeAppWizardStep(kind, target, script, false, true,
                ScopeText.Of("scope.wizard.step.missing",
                    $"{key}: alanin adimi yok; birimden aday {kind} {target}{(script is null ? "" : " " + script)} eklensin mi?",
                    ("key", key), ("kind", kind), ("target", target), ("script", script)),
                false, ScopeAppWizardReporters.Suggested(spec, tree)));
        }
        return rows;
    }

    private static bool TestSdk(IBuildTreeView tree, string project)
    {
        try
        {
            // A project file that is missing or unreadable counts as having no test SDK, so it is
            // suggested as a build step.
            var xml = tree.Read(project);
            return xml is not null && BuildStepGraph.References(project, xml)
                .Packages.Contains(TestSdkPackage, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            return false;
        }
    }

    /// <summary>Adımın sihirbazın kendi isimlerindeki hali — kind/path (POSIX, göreli)/script.</summary>
    internal static (string Kind, string Target, string? Script) Wire(BuildStepSpec spec) =>
        (ScopeStepEdit.KindName(spec.Kind), RepoPaths.Relative(spec.Path),
            spec.Kind == BuildStepKind.NpmScript ? spec.Script : null);

    /// <summary>
    /// Uygulamanın kullandığı paylaşılan alanlar, kullanım cevapları uygulandıktan sonra.
    /// </summary>
    private static IReadOnlyList<ScopeAppWizardUse> Uses(
        string app, WorktreeAreaMap areas, IReadOnlyList<ScopeAppWizardUseChoice>? choices)
    {
        // Starts from the stored uses. Choose then changes this list in place before it is
        // grouped.
        var rows = areas.UsesOf(app).Select(u => (Area: u.Area, For: u.DefaultFor.ToList(), u.Origin)).ToList();
        Choose(app, rows, choices ?? [], areas);
        // Rows that point at one of the app's own areas are dropped. Rows for the same area are
        // merged: their For lists are combined, de-duplicated and sorted. The origin is "uses" if
        // any merged row has it, otherwise the first row's origin.
        return rows
            .Where(r => !Same(WorktreeAreaKey.AppOf(r.Area), app))
            .GroupBy(r => r.Area, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new ScopeAppWizardUse(group.Key,
                group.SelectMany(r => r.For).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Order(StringComparer.OrdinalIgnoreCase).ToList(),
                group.Any(r => r.Origin == "uses") ? "uses" : group.First().Origin))
            .ToList();
    }

    /// <summary>
    /// Kullanım cevaplarını ("ekle" | "cikar") satırlara uygular.
    /// </summary>
    private static void Choose(string app, List<(string Area, List<string> For, string Origin)> rows,
        IReadOnlyList<ScopeAppWizardUseChoice> choices, WorktreeAreaMap areas)
    {
        // Answers are grouped by trimmed area name, ignoring case, and a null area becomes "".
        // Each group is checked and applied on its own, in order, and the first invalid group
        // throws.
        foreach (var choice in choices.GroupBy(c => c.Area?.Trim() ?? "", StringComparer.OrdinalIgnoreCase))
        {
            var area = choice.Key;
            var action = choice.First().Action?.Trim().ToLowerInvariant() ?? "";
            // Two answers for the same area are rejected, even if they agree.
            if (choice.Count() > 1) throw Invalid(app, area, action, "twice");
            // The action is trimmed and lowercased before the check, so " EKLE " is accepted as
            // "ekle".
            if (action is not ("ekle" or "cikar")) throw Invalid(app, area, action, "action");
            // An area belonging to this app cannot be used by it. An empty area name skips this
            // check.
            if (area.Length > 0 && Same(WorktreeAreaKey.AppOf(area), app)) throw Invalid(app, area, action, "own");
            if (action == "ekle")
            {
                // The area is looked up in the map, and the row stores the map's spelling of the
                // key, not the answer's.
                if (!areas.Areas.TryGetValue(area, out var target)) throw Invalid(app, area, action, "unknown");
                if (!target.IsCommon)
                    throw new ScopeEditException("scope.wizard.uses.unshared",
                        $"{target.Key} paylasilan degil; Proje sihirbazinda paylasilan isaretle.",
                        ("app", app), ("area", target.Key));
                // Adding an area already in use changes nothing. A new row has no default scopes
                // and has the origin "uses".
                if (!rows.Any(r => Same(r.Area, target.Key))) rows.Add((target.Key, [], "uses"));
            }
            else
            {
                // Removal needs at least one existing row for the area. It then removes every row
                // for that area.
                if (!rows.Any(r => Same(r.Area, area))) throw Invalid(app, area, action, "unused");
                rows.RemoveAll(r => Same(r.Area, area));
            }
        }
    }

    /// <summary>
    /// Any reason not listed falls to the "not used" message. Callers pass "unused" for that case.
    /// </summary>
    private static ScopeEditException Invalid(string app, string area, string action, string reason) => new(
        "scope.wizard.uses.invalid",
        reason switch
        {
            "twice" => $"{app}: {area} icin birden fazla kullanim cevabi var.",
            "action" => $"{app}: '{action}' kullanim eylemi degil (ekle | cikar).",
            "own" => $"{app}: {area} uygulamanin kendi alani; kullanim listesine yazilmaz.",
            "unknown" => $"{app}: '{area}' haritada alan degil.",
            _ => $"{app}: {area} kullanilmiyor; cikarilacak satir yok.",
        },
        ("app", app), ("area", area), ("action", action), ("reason", reason));

    /// <summary>
    /// Uygulamanın (ya da modüllerinden birinin) kapsamı taşıyıp taşımadığı.
    /// Bilinmiyorsa hayır.
    /// </summary>
    private static bool Carries(CodeAreaRegistryScopes registry, string app, string scope)
    {
        // With modules, the app carries a scope when any module carries it. Without modules, only
        // the owner counts. An unknown owner means false.
        var modules = registry.ModulesOf(app);
        return modules.Count > 0
            ? modules.Any(m => m.Carries(scope))
            : registry.Owner(app)?.Carries(scope) is true;
    }

    /// <summary>
    /// Kullanılan alanlardan gelen, uygulamanın kendisinin taşımadığı ve birden çok
    /// alanda bulunan kapsamlar için varsayılan soruları.
    /// </summary>
    private static IReadOnlyList<ScopeWizardDefaultQuestion> Defaults(
        string app, IReadOnlyList<ScopeAppWizardUse> uses, WorktreeAreaMap areas,
        CodeAreaRegistryScopes registry)
    {
        // Candidate scopes come from the owners of the used areas, skipping scopes the app already
        // carries. They are sorted so the questions come in a stable order.
        var questions = new List<ScopeWizardDefaultQuestion>();
        var scopes = uses
            .SelectMany(u => registry.Owner(u.Area)?.Scopes ?? [])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(s => !Carries(registry, app, s))
            .Order(StringComparer.OrdinalIgnoreCase);
        foreach (var scope in scopes)
        {
            // Lists the used areas whose owner carries the scope.
            var carriers = uses.Where(u => registry.Owner(u.Area)?.Carries(scope) is true)
                .Select(u => u.Area).ToList();
            // A scope is asked about only when at least two used areas carry it. With a single
            // carrier there is nothing to choose.
            if (carriers.Count < 2) continue;
            // The stored default is preselected only if it is still one of the carriers. If the
            // uses include areas A and B and the stored default is B, B is preselected. A stored
            // default of C gives no preselection.
            var current = areas.DefaultOf(app, scope);
            var preselected = current is not null && carriers.Contains(current, StringComparer.OrdinalIgnoreCase)
                ? current : null;
            questions.Add(new ScopeWizardDefaultQuestion(
                scope, carriers, preselected, preselected,
                ScopeText.Of("scope.wizard.default.question",
                    $"{app}'nin {scope} fazlari varsayilan olarak nerede acilsin? ({string.Join(", ", carriers)})",
                    ("app", app), ("scope", scope), ("areas", carriers), ("preselected", preselected))));
        }
        return questions;
    }

    /// <summary>
    /// Every key, path and area comparison in this class uses this ordinal, case-insensitive
    /// equality.
    /// </summary>
    private static bool Same(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Köklerin altındaki projelerin referansları; okunamayan projeler ayrı tutulur.
    /// </summary>
    internal static AppReferences ReadReferences(IBuildTreeView tree, IReadOnlyList<KeyLayout> keys)
    {
        // Keys without a root contribute no projects. The result records that any root is missing
        // so ReferenceTo can refuse to answer "yok".
        var roots = keys.Select(k => k.Root.Path).OfType<string>().ToList();
        var projects = (tree.Files ?? [])
            .Select(RepoPaths.Relative)
            .Where(f => BuildStepGraph.IsProject(f) && roots.Any(r => RepoPaths.Covers(r, f)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase).ToList();
        var read = new List<(string Project, IReadOnlyList<string> Targets)>();
        var unread = new List<string>();
        foreach (var project in projects)
        {
            try
            {
                var xml = tree.Read(project);
                // A project file the tree cannot return is counted as unread.
                if (xml is null) { unread.Add(project); continue; }
                var refs = BuildStepGraph.References(project, xml);
                read.Add((project, refs.Projects));
                // A project with unresolved references keeps the targets it did resolve in the
                // read list. It is also counted as unread, because its list may be incomplete.
                if (refs.Unresolved.Count > 0) unread.Add(project);
            }
            catch (Exception fault) when (fault is IOException or UnauthorizedAccessException or System.Xml.XmlException)
            {
                unread.Add(project);
            }
        }
        // Projects is the number of distinct projects found under the roots, read or not.
        return new AppReferences(read, unread, keys.Any(k => k.Root.Path is null), projects.Count);
    }

    /// <summary>
    /// Adayın alanla ilişkisi — kanıt ne söylüyorsa. "yok" yalnız gerçekten baktıktan sonra
    /// söylenir.
    /// </summary>
    internal static ScopeAppWizardReference ReferenceTo(WorktreeArea area, AppReferences app)
    {
        // An area with no cone paths cannot be matched, so the reference is "olculemedi" for
        // reason "alan".
        var cones = area.Entry.Cone.Select(RepoPaths.Relative).Where(c => c.Length > 0).ToList();
        if (cones.Count == 0) return NotMeasured("alan", app);
        // A project refers to the area when any of its reference targets lies under any of the
        // area's cones.
        var by = app.Read
            .Where(r => r.Targets.Any(t => cones.Any(c => RepoPaths.Covers(c, t))))
            .Select(r => r.Project).ToList();
        // A found reference wins even if some roots are missing or some projects were unread. The
        // unread list is passed along with it.
        if (by.Count > 0) return new ScopeAppWizardReference("var", by, null, app.Unread);
        // These checks run in a fixed order, and "yok" comes only after all of them pass. It needs
        // all roots present, at least one project, and every project read in full.
        if (app.RootMissing) return NotMeasured("kok", app);
        if (app.Projects == 0) return NotMeasured("proje", app);
        if (app.Unread.Count > 0) return NotMeasured("okuma", app);
        return new ScopeAppWizardReference("yok", [], null, []);
    }

    /// <summary>
    /// Builds the "olculemedi" reference with the given reason and no referring projects, passing
    /// the unread projects along.
    /// </summary>
    private static ScopeAppWizardReference NotMeasured(string why, AppReferences app) =>
        new("olculemedi", [], why, app.Unread);

    /// <summary>
    /// A root answer is taken as given, made relative, and is not checked against the tree or
    /// against other apps' paths.
    /// </summary>
    private static ScopeAppWizardRoot Root(
        ScopeAppWizard.Input input, string key, WorktreeArea? area,
        IReadOnlyList<(string App, string Path)> taken, bool moduled, string? answer)
    {
        if (answer is not null)
            return new(RepoPaths.Relative(answer),
                ScopeText.Of("scope.wizard.root.area",
                    $"{key}: kok {RepoPaths.Relative(answer)} (cevap)",
                    ("key", key), ("root", RepoPaths.Relative(answer))), []);
        var cone = (area?.Entry.Cone ?? []).Select(RepoPaths.Relative).Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
        // With no cone, the app's AppPaths entry is used only when the app has no modules, since
        // one path cannot serve several module keys. Otherwise the root is left open, with
        // candidates drawn from the whole tree.
        if (cone.Count == 0)
        {
            if (!moduled && input.AppPaths.TryGetValue(input.App, out var raw)
                && RepoPaths.Relative(raw) is { Length: > 0 } path)
                return new(path, ScopeText.Of("scope.wizard.root.paths",
                    $"{key}: AppPaths yolu {path}", ("key", key), ("root", path)), []);
            return Unmeasurable(key, "none", Treewide(input.Tree, key, taken));
        }

        // The root is the common ancestor of the cone paths. With cones "src/a/x" and "src/a/y"
        // the ancestor is "src/a".
        var common = Ancestor(cone);
        if (common.Length == 0) return Unmeasurable(key, "repo", Offered(input.Tree, cone, taken));
        // FirstOrDefault on the tuple list returns (null, null) when nothing matches. That fails
        // the pattern, so only a real covered path of another app leads here.
        if (taken.FirstOrDefault(t => RepoPaths.Covers(common, t.Path)) is ({ } alien, _))
            return Unmeasurable(key, "other", Uncovering(Offered(input.Tree, cone, taken), taken), alien, common);
        // An ancestor that holds no files in the HEAD tree cannot be the root.
        if (!TreeDirs(input.Tree).Contains(common))
            return Unmeasurable(key, "tree", Uncovering(Offered(input.Tree, cone, taken), taken), null, common);
        // A root built from several cone entries says so and names the record. A single cone entry
        // is reported as the area's root.
        if (cone.Count != 1) return new(common,
            ScopeText.Of("scope.wizard.root.records",
                $"{key}: alanin cone girislerinin ortak atasi {common}",
                ("key", key), ("root", common), ("records", new[] { key })), []);
        return new(common, ScopeText.Of("scope.wizard.root.area",
            $"{key}: haritadaki alanin koku {common}",
            ("key", key), ("root", common)), []);
    }

    /// <summary>Cone yollarının kendileri ve ataları arasından ağaçta var olan, başkasına ait olmayan dizinler.</summary>
    private static IReadOnlyList<string> Offered(
        IBuildTreeView tree, IReadOnlyList<string> cones,
        IReadOnlyList<(string App, string Path)> taken)
    {
        // Parents(c + "/") yields c itself and each of its ancestors. For "a/b" that is "a" and
        // "a/b". A directory is kept when it exists in the tree and is not exactly another app's
        // cone path.
        var exists = TreeDirs(tree);
        return cones.SelectMany(c => Parents(c + "/")).Where(exists.Contains)
            .Where(d => !taken.Any(t => Same(t.Path, d))).Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Ağaçta birim dosyası (.sln, proje, paket) duran dizinler.</summary>
    private static IReadOnlyList<string> Units(IBuildTreeView tree) =>
        (tree.Files ?? []).Select(RepoPaths.Relative)
            .Where(f => BuildStepGraph.IsSolution(f) || BuildStepGraph.IsProject(f) || ScopeWizardAreas.IsPackage(f))
            .Select(BuildStepGraph.Parent).Where(d => d.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Kök adayları: önce alanla aynı adlı dizinler, sonra birim dosyası duran dizinler,
    /// sonra ağacın diğer dizinleri.
    /// </summary>
    private static IReadOnlyList<string> Treewide(
        IBuildTreeView tree, string key, IReadOnlyList<(string App, string Path)> taken)
    {
        // The key's last segment is compared with the last segment of each directory, ignoring
        // case.
        var name = key[(key.LastIndexOf('/') + 1)..];
        // Lists every tree directory that is not exactly another app's cone path.
        var named = Offered(tree, [.. TreeDirs(tree)], taken);
        var sameName = named.Where(d => Same(d[(d.LastIndexOf('/') + 1)..], name));
        // The candidates come in a fixed order: same-named directories, then directories holding a
        // unit file, then everything else. Distinct keeps the first place, and Uncovering then
        // drops any candidate covering another app's path.
        return Uncovering(sameName.Concat(Offered(tree, Units(tree), taken)).Concat(named).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), taken);
    }

    /// <summary>Başka uygulamanın alanını kapsayan adaylar ayıklanır.</summary>
    private static IReadOnlyList<string> Uncovering(IReadOnlyList<string> candidates, IReadOnlyList<(string App, string Path)> taken) =>
        candidates.Where(c => !taken.Any(t => RepoPaths.Covers(c, t.Path))).ToList();

    /// <summary>
    /// Lists every directory that contains a file, including all of its ancestors. The repo root
    /// and files at the top level add nothing.
    /// </summary>
    internal static HashSet<string> TreeDirs(IBuildTreeView tree) =>
        (tree.Files ?? []).Select(RepoPaths.Relative).SelectMany(Parents).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Yields the prefix before each slash, so "a/b/c.cs" gives "a" and "a/b". A path that starts
    /// with a slash yields nothing, because the loop stops at position zero.
    /// </summary>
    private static IEnumerable<string> Parents(string path)
    {
        for (var slash = path.IndexOf('/'); slash > 0; slash = path.IndexOf('/', slash + 1))
            yield return path[..slash];
    }

    /// <summary>
    /// The root path is null and the candidates go with the question. Any reason not listed gets
    /// the other-app message.
    /// </summary>
    private static ScopeAppWizardRoot Unmeasurable(string key, string reason, IReadOnlyList<string> candidates,
        string? other = null, string? common = null) => new(null,
        ScopeText.Of("scope.wizard.root.unmeasured", reason switch
        {
            "none" => $"{key}: haritada kaydi ve AppPaths yolu yok; kok klasoru hangisi?",
            "repo" => $"{key}: kayitlarin ortak atasi repo koku; kok klasoru hangisi?",
            "tree" => $"{key}: kayitlarin ortak atasi {common} HEAD agacinda dosya tasimiyor; kok klasoru hangisi?",
            _ => $"{key}: kayitlarin ortak atasi '{other}' uygulamasinin kokunu kapsiyor; kok klasoru hangisi?",
        }, ("key", key), ("reason", reason), ("candidates", candidates), ("other", other), ("common", common)), candidates);

    /// <summary>Path'lerin ortak atası; boş = repo kökü.</summary>
    internal static string Ancestor(IReadOnlyList<string> paths)
    {
        // Compares segment by segment, ignoring case, so "a/b" and "a/bc" share only "a". Callers
        // pass a non-empty list.
        var parts = paths.Select(p => p.Split('/')).ToList();
        var n = 0;
        while (parts.All(p => p.Length > n) && parts.All(p => string.Equals(p[n], parts[0][n], StringComparison.OrdinalIgnoreCase))) n++;
        // The result uses the first path's spelling. For "src/App/x" and "src/app/y" it gives
        // "src/App".
        return string.Join('/', parts[0][..n]);
    }

    /// <summary>
    /// Sihirbazın girdisi; metin boşsa harita dosyası yoktur.
    /// </summary>
    public sealed record Input(
        string Project, string App, string? Text,
        IBuildTreeView Tree,
        CodeAreaRegistryScopes Registry,
        IReadOnlyDictionary<string, string> AppPaths)
    {
        /// <summary>
        /// Blank text means the app has no scopes file. Lay then works from an empty map.
        /// </summary>
        public WorktreeScopesFile? File { get; } = string.IsNullOrWhiteSpace(Text)
            ? null : new WorktreeScopesFile("taban", Text!);
    }

    /// <summary>
    /// Readers null means the reader search did not run or failed, and Error then holds the reason.
    /// An empty list means the search ran and found no readers.
    /// </summary>
    public sealed record Evidence(
        IReadOnlyList<string>? Readers, string? Error,
        ScopeAppWizardSource? Source, ScopeAppWizardSource? LastMove);

    /// <summary>Alanın bir okuma satırı.</summary>
    public sealed record Probe(
        string Key, string Path, string? Root, bool Inert, IReadOnlyList<string> Graph)
    {
        /// <summary>Ham taramanın okuyacağı yol: etkisiz değil, graf kanıtı yok ve kök var.</summary>
        public bool NeedsSearch => !Inert && Graph.Count == 0 && Root is not null;
    }

    /// <summary>
    /// The per-key part of a layout. Root is null when no root could be settled, and Area is null
    /// when the key has no map entry.
    /// </summary>
    internal sealed record KeyLayout(
        string Key, ScopeAppWizardRoot Root, WorktreeArea? Area,
        IReadOnlyList<ScopeAppWizardStep> Steps, IReadOnlyList<Probe> Reads,
        IReadOnlyList<ScopeAppWizardUngated> Ungated);

    /// <summary>
    /// Uygulamanın alanlarının düzeni; okunamadıysa <see cref="Unmeasured"/> dolu.
    /// </summary>
    internal sealed record Layout(
        string App, IReadOnlyList<KeyLayout> Keys, IReadOnlyList<string> Stale,
        IReadOnlyList<ScopeAppWizardUse> Uses,
        IReadOnlyList<ScopeWizardDefaultQuestion> Defaults,
        IReadOnlyList<ScopeAppWizardUseCandidate> Candidates,
        IReadOnlyList<ScopeAppWizardBlocker> Blockers,
        IReadOnlyList<string> PanelScopes, bool Migrated,
        IReadOnlyList<(string App, string Path)> Taken,
        ScopeText? Unmeasured)
    {
        /// <summary>
        /// A failed layout carries only the app name and the reason. Every list is empty and
        /// Migrated is false.
        /// </summary>
        public static Layout Failed(string app, ScopeText why) =>
            new(app, [], [], [], [], [], [], [], false, [], why);
    }

    /// <summary>Okunan proje referansları ve okunamayan projeler.</summary>
    internal sealed record AppReferences(
        IReadOnlyList<(string Project, IReadOnlyList<string> Targets)> Read,
        IReadOnlyList<string> Unread, bool RootMissing, int Projects);
}
