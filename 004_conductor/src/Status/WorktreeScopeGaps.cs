/*
 * Measures, for every registered clone of every project, the gaps in its HEAD worktree-scopes
 * manifest and turns them into suggestions, info lines and one record per project. MeasureAsync
 * groups checkouts by project, reads each clone through ReadCloneAsync into a per-project
 * ProjectScan, then derives planless-project, registry mismatch, unresolved-app and
 * unregistered-app results from that scan. One NpmScan is shared by all projects and yields a
 * single trigger at the end. When the project-checkouts migration is deferred, MeasureLegacy
 * replaces the whole flow and reads apps from the legacy AppPaths store. Anything that cannot be
 * read is reported as unmeasured rather than as absent.
 */
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Inbox;
using PriroTec.Conductor.Settings;
using System.Text.Json;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Kayıtlı klonların HEAD'deki worktree-scopes kaydını ölçer: sahipsiz yol, plansız proje, kaydı
/// olmayan app ve registry ile alan haritası uyuşmazlıkları önerilir; ölçülemeyen kalemler
/// ÖLÇÜMSÜZ olarak bildirilir (yok değil).
/// </summary>
public sealed class WorktreeScopeGaps
{
    /// <summary>
    /// Kind stamped on the suggestions built by Unowned; the other kind constants label the results
    /// of their own checks.
    /// </summary>
    public const string UnownedPath = "sahipsiz-yol";

    public const string UnregisteredApp = "kaydi-olmayan-app";

    public const string PlanlessProject = "plansiz-proje";

    public const string WideRecord = "genis-kayit";

    public const string BuildStep = "build-adimi";

    private readonly IProjectCheckoutStore checkouts;

    private readonly IStoreMigrationLedger migrations;

    private readonly SqliteAppPathsStore legacyAppPaths;

    private readonly AppCheckoutResolver resolver;

    private readonly IProcessRunner processRunner;

    /// <summary>
    /// One blob cache per instance, handed to every CommitBuildTreeView.LoadAsync call, so all
    /// clones and all MeasureAsync calls on this instance share it.
    /// </summary>
    private readonly CommitBuildTreeView.BlobCache blobs;


    public WorktreeScopeGaps(IProjectCheckoutStore checkouts, IStoreMigrationLedger migrations, SqliteAppPathsStore legacyAppPaths, AppCheckoutResolver resolver, IProcessRunner processRunner)
    {
        this.checkouts = checkouts;
        this.migrations = migrations;
        this.legacyAppPaths = legacyAppPaths;
        this.resolver = resolver;
        this.processRunner = processRunner;
        blobs = new();
    }
    /// <summary>Klon ağacında olup hiçbir kaydın kapsamadığı yollar; ağaç ya da kapsam okunamazsa bilgi satırı yazılır.</summary>
    private static IReadOnlyList<ScopeSuggestion> Unowned(string project, CloneState clone, WorktreeScopesFile file, List<StatusInfo> info)
    {
        // A null file list means the tree could not be listed; FilesAbsence carries the reason,
        // and the clone is reported unmeasured instead of yielding an empty list.
        if (clone.Tree.Files == null)
        {
            info.Add(new StatusInfo("kapsama-olculemedi", $"{project} klonu {clone.Path}: kapsama OLCULEMEDI ({clone.Tree.FilesAbsence})"));
            return [];
        }

        WorktreeScopeCoverage? coverage;
        Func<string, string?> areaOf;
        // Only exceptions that ExpectedFailures accepts become an info line; any other exception
        // propagates out of MeasureAsync.
        try
        {
            coverage = file.Coverage(clone.Tree);
            areaOf = file.DeclarationAreas();
        }
        catch (Exception exception) when (ExpectedFailures.IsExpected(exception))
        {
            info.Add(new StatusInfo("kapsama-olculemedi", $"{project} klonu {clone.Path}: kapsama OLCULEMEDI ({exception.Message})"));
            return [];
        }

        // When some build graphs are incomplete, every message gets a suffix saying the list is an
        // upper bound, e.g. 2 gives " (grafi eksik 2 adim var: liste ust sinirdir)". A null
        // coverage falls through to the empty list below.
        int incomplete = coverage?.IncompleteGraphs ?? 0;
        string bound = incomplete > 0 ? $" (grafi eksik {incomplete} adim var: liste ust sinirdir)" : string.Empty;
        return coverage?.Groups
            .Select(g =>
            {
                // The declaration area of the path picks both the ownership action text and, in
                // UnownedEdits, whether an edit is offered.
                string? area = areaOf(g.Path);
                string message = $"{g.Path} ({g.Projects} proje): {DispatchBuildGate.OwnershipActionOf(area)}{bound}";
                return new ScopeSuggestion(UnownedPath, project, clone.Path, message, UnownedEdits(clone, g.Path, area))
                {
                    Message = ScopeText.Of(
                        "scope.todo.unowned",
                        message,
                        ("path", g.Path),
                        ("projects", g.Projects),
                        ("incompleteGraphs", incomplete),
                        ("area", area)),
                };
            })
            .ToList() ?? [];
    }

    private static IReadOnlyList<ScopeEdit> UnownedEdits(CloneState clone, string path, string? area)
    {
        // A path already inside a declared area gets no edit. Otherwise one "unowned-beyan" edit
        // is drafted whose gate field has source "secim-gerekli", so Edit leaves it unapplied.
        if (area != null)
            return [];
        return [Edit(
            clone,
            "unowned-beyan",
            null,
            null,
            path,
            new ScopeEditField("gate", [], "secim-gerekli", [], "olcum kapisinin yeri insan yargisidir; turetilmez", false, null))];
    }


    /// <summary>
    /// Ölçüm. <paramref name="registry"/>/<paramref name="registryFailure"/> çağıranda bir kez okunur
    /// (tüm projeler aynı kaynağı paylaşır); <paramref name="registry"/> <c>null</c> ise bildirim başa
    /// yazılır. Proje klonları taşıması ertelendiyse eski AppPaths kaydıyla ölçülür.
    /// </summary>
    public async Task<ScopeGapReport> MeasureAsync(IdentityProjectList? registry, string? registryFailure, CancellationToken ct)
    {
        List<StatusInfo> info = [];
        List<ScopeSuggestion> suggestions = [];
        // A missing registry is noted once at the top, but measuring continues; each
        // registry-dependent item later reports its own unmeasured reason.
        if (registry == null)
        {
            info.Add(new StatusInfo("app-kumesi-olculemedi", "identity registry okunamadi (" + registryFailure + "); cozulemeyen app kalemi OLCULEMEDI (yok degil)."));
        }

        StoreMigrationState? klonState = migrations.Find("project-checkouts");
        // A deferred checkout migration short-circuits before any clone is read, so none of the
        // clone-based checks below run.
        if (klonState is { Status: "deferred" })
            return MeasureLegacy(registry, info);
        // npm accumulates over all projects, while records receives exactly one entry per project
        // through the branches below.
        NpmScan npm = new();
        List<ScopeRecordMatrix> records = [];
        // Grouping ignores case, so checkouts for "Web" and "web" form one project whose key is
        // the first spelling seen.
        foreach (IGrouping<string, ProjectCheckout> project in checkouts.List().GroupBy(c => c.Project, StringComparer.OrdinalIgnoreCase))
        {
            ProjectScan scan = new();
            foreach (ProjectCheckout clone in project)
                await ReadCloneAsync(project.Key, clone, scan, info, suggestions, npm, ct);
            CloneState? target = scan.Target;
            // A planless suggestion needs a target, no plan in any clone and no clone whose areas
            // failed to parse. A clone without a manifest sets Target but never Planned, so a
            // project whose only clone lacks the file is still reported planless.
            if (target != null && !scan.Planned && !scan.PlansUnmeasured)
            {
                string message = $"{project.Key}: okunabilen klonlarin hicbir kaydi build plani tasimiyor";
                suggestions.Add(new(PlanlessProject, project.Key, target.Path, message, [])
                {
                    Message = ScopeText.Of("scope.todo.planless", message, ("project", project.Key)),
                });
            }
            // Mismatches run for every project, even without a target, in which case the
            // suggestions carry a null checkout path.
            suggestions.AddRange(Mismatches(project.Key, target?.Path, new ProjectManifests(project.Count(), scan.Unreadable)
            {
                AreaMaps = scan.AreaMaps,
                AreasUnreadable = scan.AreasUnreadable,
            }, registry, registryFailure, info));

            // Apps count as defined when some clone's LoadApps listed them; the list is
            // materialized because it is used twice below.
            IReadOnlyList<string> unresolved = UnresolvedApps(registry, project.Key, scan.Apps.Contains).ToList();
            foreach (string app in unresolved)
                info.Add(StatusInfo.UnresolvedApp(project.Key, app, legacy: false));

            if (target == null)
            {
                // With no readable clone, unresolved apps also become unregistered suggestions
                // with no checkout path, and the record marks code areas unmeasured.
                suggestions.AddRange(unresolved.Select(app => UnregisteredSuggestion(project.Key, null, app)));
                records.Add(new(project.Key, null, "okunabilen klon yok; kod alanlari OLCULEMEDI"));
                continue;
            }

            CodeAreaRegistryScopes registryScopes = registry == null
                ? new(project.Key, null, "identity registry okunamadi (" + registryFailure + ")")
                : CodeAreaRegistryScopes.From(registry, project.Key);
            // The area map view exists only when the target clone has a manifest; a manifestless
            // first clone leaves it null.
            ScopeAreaMapView? areaMap = target.File == null ? null : ScopeAreaMapViews.Build(target.File, target.Areas, registryScopes);
            suggestions.AddRange(scan.Wide);

            // Null means the registry app set cannot be measured for this project; the record then
            // carries the reason and no unregistered suggestions are made.
            IReadOnlySet<string>? apps = ScopeRegistryReader.RegistryApps(registry, project.Key);
            if (apps == null)
            {
                records.Add(new(project.Key, target.Path, ScopeRegistryReader.UnmeasuredReason(registry, registryFailure, project.Key))
                {
                    AreaMap = areaMap,
                });
                continue;
            }
            // Unregistered checks against AreaApps, apps with an area entry, not against
            // scan.Apps; the lookup returns the stored spelling of a legacy key or null.
            suggestions.AddRange(Unregistered(project.Key, apps, target.Path, scan.AreaApps, app => scan.LegacyKeys.GetValueOrDefault(app)));
            records.Add(new(project.Key, target.Path, null){ AreaMap = areaMap });
        }
        // The npm trigger is evaluated once, over the hits and unknowns of all projects.
        return new(info, suggestions, npm.Trigger(), records);
    }

    /// <summary>
    /// Bir klonun HEAD manifesti, alan haritası ve kapsamı. Okunamayan manifest, manifest yokluğundan
    /// farklıdır: klon ölçülemedi olarak bildirilir.
    /// </summary>
    private async Task ReadCloneAsync(string project, ProjectCheckout clone, ProjectScan scan,
        List<StatusInfo> info, List<ScopeSuggestion> suggestions, NpmScan npm, CancellationToken ct)
    {
        AppCheckoutResolver.CloneManifest manifest = await resolver.ReadManifestAsync(clone.Path, ct);
        string? unreadable = manifest.Failure;
        // A failed manifest read differs from a missing manifest: the clone counts as unreadable
        // and makes the npm trigger unknown rather than passive.
        if (unreadable != null)
        {
            info.Add(new StatusInfo("klon-olculemedi", $"{project} klonu {clone.Path} OLCULEMEDI: {unreadable}"));
            npm.Unknown.Add(clone.Path);
            scan.Unreadable.Add(clone.Path + " (" + unreadable + ")");
            return;
        }
        WorktreeScopesFile? scopes = manifest.File;

        if (scopes == null)
        {
            info.Add(new StatusInfo("manifestsiz-klon", project + " klonu " + clone.Path + ": HEAD'de worktree-scopes.json yok; klon hicbir app tasimaz."));
            // A manifestless clone can still become the target, with empty text and a tree view
            // loaded without a content reader; it yields no coverage, area or step suggestions.
            scan.Target ??= new(clone.Path, string.Empty, await CommitBuildTreeView.LoadAsync(processRunner, clone.Path, "HEAD", blobs, ct, null));
            return;
        }

        // Stays empty when area parsing fails, so this clone then contributes no plans.
        IEnumerable<WorktreeScopeEntry> areaEntries = [];
        try
        {
            CloneAreaMap areas = CloneAreaMap.Of(scopes);
            scan.AreaMaps.Add(areas);
            scan.AreaApps.UnionWith(areas.Areas.Apps);
            // TryAdd keeps the first spelling; mapping each key to itself turns the dictionary
            // into a case-insensitive set that returns the stored spelling.
            foreach (string legacyKey in areas.Areas.LegacyKeys)
                scan.LegacyKeys.TryAdd(legacyKey, legacyKey);
            // A JsonException earlier in this block skips this line, so that clone's apps are then
            // not counted as defined.
            scan.Apps.UnionWith(scopes.LoadApps());
            areaEntries = areas.Areas.Areas.Values.Select(area => area.Entry);
        }
        catch (JsonException exception)
        {
            scan.AreasUnreadable.Add(clone.Path + " (alanlar cozulemedi: " + exception.Message + ")");
            scan.PlansUnmeasured = true;
            npm.Unknown.Add(clone.Path);
        }

        // Reached even after an area parsing failure, so coverage and step suggestions are still
        // produced for that clone.
        IBuildTreeView treeView = await CommitBuildTreeView.LoadAsync(processRunner, clone.Path, "HEAD", blobs, ct, ScopeStepEdit.ReadsContent);
        CloneState cloneState = new(clone.Path, manifest.Text ?? string.Empty, treeView, scopes)
            {
                Areas = ScopeCodeAreas.Measure(scopes, treeView, project + " klonu " + clone.Path, info),
            };
        scan.Target ??= cloneState;

        // OfType drops entries without a plan; one plan in any clone is enough to mark the project
        // planned.
        List<BuildPlan> plans = areaEntries.Select(e => e.Plan).OfType<BuildPlan>().ToList();
        scan.Planned |= plans.Count > 0;

        // Any npm script step in any plan of the clone records a hit for this project and clone
        // path.
        if (plans.Any(p => p.Steps.Any(s => s.Kind == BuildStepKind.NpmScript)))
            npm.Hits.Add(project + " (" + clone.Path + ")");

        suggestions.AddRange(Unowned(project, cloneState, scopes, info));
        scan.Wide.AddRange(ScopeCodeAreas.WideSuggestions(project, clone.Path, cloneState.Areas, info));
        suggestions.AddRange(ScopeStepEdit.Suggestions(project, clone.Path, cloneState.Text, treeView, cloneState.Areas));
    }

    /// <summary>
    /// Proje klonları taşıması ertelendiğinde: app tanımları bugünkü AppPaths kaydından okunur ve
    /// yalnızca çözülemeyen app'ler bildirilir; sahipsiz yol ve plansız proje ölçülmez.
    /// </summary>
    private ScopeGapReport MeasureLegacy(IdentityProjectList? registry, List<StatusInfo> info)
    {
        info.Add(new StatusInfo("klonlar-ertelendi", "proje klonlari tasimasi ERTELENDI (AIT-965 F2, registry olculemedi): app tanimlari bugunku AppPaths kaydindan okunuyor; sahipsiz yol ve plansiz proje OLCULEMEDI."));
        IReadOnlyDictionary<string, string> keys = legacyAppPaths.Load();
        // Without a registry no project is checked. A project qualifies only when some legacy key
        // starts with its slug plus "-", e.g. slug "web" matches "web-api".
        IEnumerable<IdentityProject> projects = (registry?.Items ?? Array.Empty<IdentityProject>())
            .Where(p => keys.Keys.Any(k => k.StartsWith(p.Slug + "-", StringComparison.OrdinalIgnoreCase)));
        foreach (IdentityProject project in projects)
            foreach (string app in UnresolvedApps(registry, project.Slug, a => keys.ContainsKey(AppPathResolver.BuildKey(project.Slug, a, null))))
                info.Add(StatusInfo.UnresolvedApp(project.Slug, app, legacy: true));
        // The legacy result has no suggestions or records; its npm trigger is active, with the
        // reason that plans could not be measured.
        return new(info, [], new(true, "build plani OLCULEMEDI (proje klonlari tasimasi ertelendi); kosul pasif sayilmadi"), []);
    }

    /// <summary>Registry'de olup tanımlı olmayan app'ler, sıralı.</summary>
    private static IEnumerable<string> UnresolvedApps(IdentityProjectList? registry, string project, Func<string, bool> defined)
    {
        // A null registry app set yields no unresolved apps; results are sorted ignoring case.
        IEnumerable<string>? apps = ScopeRegistryReader.RegistryApps(registry, project);
        return (apps ?? [])
            .Where(a => !defined(a))
            .OrderBy(a => a, StringComparer.OrdinalIgnoreCase);
    }

    private static ScopeEdit Edit(CloneState clone, string action, string? app, string? scope, string path, params ScopeEditField[] fields)
    {
        ScopeEdit draft = new(action, app, scope, path, fields, null);
        // The draft is applied to the clone text only when every field's source is "turetildi";
        // All is true on an empty field list, so a fieldless edit would be applied.
        return fields.All(f => f.Source == "turetildi")
            ? draft.WithApplied(ScopeEdits.Apply(clone.Text, draft, null))
            : draft;
    }

    /// <summary>Registry'de olup manifestte alanı olmayan app'ler.</summary>
    private static IReadOnlyList<ScopeSuggestion> Unregistered(string project, IReadOnlySet<string> registryApps,
        string checkoutPath, IReadOnlySet<string> areaApps, Func<string, string?> legacyKeyOf)
    {
        return registryApps
            .Where(app => !areaApps.Contains(app))
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(app => UnregisteredSuggestion(project, checkoutPath, app, legacyKeyOf(app)))
            .ToList();
    }

    private static ScopeSuggestion UnregisteredSuggestion(string project, string? checkoutPath, string app, string? legacyKey = null)
    {
        // The legacy key, when known, goes into both the plain message and the text parameters;
        // otherwise the parameters carry only project and app.
        string message = legacyKey == null
            ? project + "/" + app + ": registry'de app ama worktree-scopes'ta alan kaydi yok; bu app'e tur acilamaz"
            : $"{project}/{app}: registry'de app ama worktree-scopes'ta alan kaydi yok (eski '{legacyKey}' anahtari okunmaz, Proje sihirbazinda silinir); bu app'e tur acilamaz";
        return new ScopeSuggestion(UnregisteredApp, project, checkoutPath, project + "/" + app, [])
        {
            Message = legacyKey == null
                ? ScopeText.Of("scope.todo.unregistered", message, ("project", project), ("app", app))
                : ScopeText.Of("scope.todo.unregistered", message, ("project", project), ("app", app), ("legacyKey", legacyKey)),
            EmptyCells = new ScopeEmptyCells("kayitsiz-app", ScopeRecordMatrix.Scopes),
        };
    }

    /// <summary>
    /// Registry ile alan haritası uyuşmazlıkları; ölçülemezse bilgi satırı yazılır ve öneri üretilmez.
    /// </summary>
    internal static IEnumerable<ScopeSuggestion> Mismatches(string project, string? checkoutPath,
        ProjectManifests sources, IdentityProjectList? registry, string? registryFailure,
        List<StatusInfo> info)
    {
        // A null registry still produces scopes carrying the failure text, and
        // CodeAreaMismatches.Measure decides whether the result counts as measured.
        CodeAreaRegistryScopes registryScopes = registry == null
            ? new(project, null, "identity registry okunamadi (" + registryFailure + ")")
            : CodeAreaRegistryScopes.From(registry, project);
        CodeAreaMismatchReport report = CodeAreaMismatches.Measure(sources, registryScopes);
        if (!report.Measured)
        {
            string message = project + ": registry ile harita uyusmazligi OLCULEMEDI (yok degil): " + report.Failure;
            info.Add(new StatusInfo("alan-uyusmazligi-olculemedi", message)
            {
                Message = ScopeText.Of("scope.info.areas.unmeasured", message, ("project", project), ("error", report.Failure)),
            });
            return [];
        }
        // Each mismatch becomes a suggestion that keeps the item's own kind and fix site; the
        // result is materialized.
        return report.Items.Select(item => new ScopeSuggestion(item.Kind, project, checkoutPath, item.Subject, [])
        {
            Message = Message(item),
            FixSite = item.FixSite,
        }).ToList();
    }

    /// <summary>
    /// Known mismatch kinds map to their own text keys; any other kind falls through to the module
    /// scopes message.
    /// </summary>
    private static ScopeText Message(CodeAreaMismatch item) => item.Kind switch
    {
        "haritada-yolu-yok" => ScopeText.Of("scope.todo.area.map.missing", item.Text, ("area", item.Area), ("scope", item.Scope)),
        "registry-de-yok" => ScopeText.Of("scope.todo.area.registry.missing", item.Text, ("area", item.Area)),
        "ortak-alan-belirsiz" => ScopeText.Of("scope.todo.area.shared.ambiguous", item.Text, ("scope", item.Scope), ("areas", item.Names)),
        "uses-girisi-golgeli" => ScopeText.Of("scope.todo.area.uses.shadowed", item.Text, ("app", item.Area), ("area", item.Used), ("scopes", item.Names)),
        _ => ScopeText.Of("scope.todo.area.module.scopes", item.Text, ("area", item.Area), ("scopes", item.Names)),
    };

    /// <summary>Bir klonun okuma sonucu: HEAD içeriği, ağaç görünümü ve (varsa) kendi <see cref="WorktreeScopesFile"/>ı.</summary>
    private sealed record CloneState(string Path, string Text, IBuildTreeView Tree, WorktreeScopesFile? File = null)
    {
        /// <summary>
        /// Stays None for a manifestless clone; ReadCloneAsync measures areas only when a manifest
        /// was read.
        /// </summary>
        public ScopeCodeAreas.Measured Areas { get; init; } = ScopeCodeAreas.Measured.None;
    }

    /// <summary>
    /// Per-project accumulator filled by ReadCloneAsync for each clone and read once in
    /// MeasureAsync after all clones are done.
    /// </summary>
    private sealed class ProjectScan
    {
        /// <summary>
        /// Set by OR across clones: true once any clone carries at least one build plan.
        /// </summary>
        public bool Planned { get; set; }

        /// <summary>Bir klon dosyası yüzünden plan sorusu ölçülemedi; "plansız hiç klon yok" denmez.</summary>
        public bool PlansUnmeasured { get; set; }

        /// <summary>Okunabilen ilk klon; registry'de olup klonların hiçbirinde olmayan app kaydı için gerçek hedef.</summary>
        public CloneState? Target { get; set; }

        /// <summary>
        /// Apps listed by LoadApps in any clone; used to decide which registry apps are unresolved.
        /// </summary>
        public HashSet<string> Apps { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Wide suggestions held back per clone and appended only after the project's mismatch
        /// suggestions.
        /// </summary>
        public List<ScopeSuggestion> Wide { get; } = [];

        /// <summary>Okunabilen tüm klonların alan haritaları; registry uyuşmazlığı bunların birleşiği üzerinde ölçülür.</summary>
        public List<CloneAreaMap> AreaMaps { get; } = [];

        /// <summary>Manifesti okunamayan klonlar.</summary>
        public List<string> Unreadable { get; } = [];

        /// <summary>Manifesti okunan ama alanları çözülemeyen klonlar.</summary>
        public List<string> AreasUnreadable { get; } = [];

        /// <summary>
        /// Apps with an area entry in some clone; used for unregistered-app suggestions, separately
        /// from Apps.
        /// </summary>
        public HashSet<string> AreaApps { get; } = new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> LegacyKeys { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Build planında npm adımı taşıyan klonlar; manifest/plan OLCULEMEDIysa kosul pasif sayilmaz.</summary>
    private sealed class NpmScan
    {
        /// <summary>
        /// Clone labels whose plans contain an npm script step.
        /// </summary>
        public List<string> Hits { get; } = [];

        /// <summary>
        /// Clones whose manifest or areas could not be read, so the npm question stays open for
        /// them.
        /// </summary>
        public List<string> Unknown { get; } = [];

        public StatusTrigger Trigger()
        {
            // Hits take precedence over unknowns: one hit and one unknown clone give the hit
            // message. The trigger is inactive only when both lists are empty.
            if (Hits.Count > 0)
                return new(true, "build planinda npm adimi: " + string.Join(", ", Hits));
            if (Unknown.Count > 0)
                return new(true, "build plani OLCULEMEDI (" + string.Join(", ", Unknown) + "); kosul pasif sayilmadi");
            return new(false, "kayitli klonlarin build planinda npm adimi yok");
        }
    }
}
