/*
 * Builds one project's scope-wizard view without writing anything. Measure first requires a
 * measured registry and a parseable area map, and either failure returns an unmeasured result that
 * carries only the reason. It then lays out every registry app through ScopeAppWizard. With no map
 * text it returns a first-setup result holding a preparation measurement per app. Otherwise it
 * returns a repair result with shared areas, root files and code dirs, unregistered keys, unowned
 * directories and a fixed order of subjects. All key and path comparisons ignore case.
 */
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Paths;

namespace PriroTec.Conductor.Status;

/// <summary>Projenin (platformun) kapsam sihirbazi katmani (ADR-0001) —
/// KODSUZ: okuma + olcme + secim SUNUMU, yazma yok. Platform kok dosyalari,
/// proje seviyesindeki kodsuz dizinler, ortak kilitler ve haritadan dusmus kayitlar
/// bu katmanin isidir; her uygulamanin karari
/// <see cref="ScopeAppWizard"/>dan gelir, BASKA BIR SEY CIKARILMAZ.</summary>
public static class ScopeProjectWizard
{
    /// <summary>
    /// File is built once, from Text, when the record is constructed. Null or whitespace text
    /// leaves it null, and Measure treats that as first setup.
    /// </summary>
    public sealed record Input(
        string Project,
        string? Text,
        IBuildTreeView Tree,
        CodeAreaRegistryScopes Registry,
        IReadOnlyDictionary<string, string> AppPaths)
    {
        public WorktreeScopesFile? File { get; } =
            string.IsNullOrWhiteSpace(Text)
                ? null
                : new WorktreeScopesFile("taban", Text!);
    }

    /// <summary>
    /// Empty evidence table shared by every first-setup preparation measurement, so each app is
    /// measured with no prior evidence.
    /// </summary>
    internal static readonly IReadOnlyDictionary<(string Kind, string Id), ScopeAppWizard.Evidence> NoEvidence
        = new Dictionary<(string Kind, string Id), ScopeAppWizard.Evidence>();

    public static ScopeProjectWizardResult Measure(
        Input input,
        string checkoutPath,
        string head,
        DateTimeOffset at)
    {
        // A null registry and a registry with Measured false both land here. The null-conditional
        // on Failure keeps the message from throwing in the null case.
        if (input.Registry is not { Measured: true } registry)
        {
            return Unmeasured(input.Project, checkoutPath, head, at,
                ScopeText.Of("scope.wizard.unmeasured",
                    $"{input.Project}: registry okunamadi ({input.Registry?.Failure}); proje sihirbazi OLCULEMEDI",
                    ("what", "registry"), ("subject", input.Project),
                    ("error", input.Registry?.Failure)));
        }

        // When there is no file the map is empty rather than an error, so the app rows below can
        // still be built for first setup.
        WorktreeAreaMap areas;
        try
        {
            areas = input.File?.LoadAreas() ?? WorktreeAreaMap.Empty;
        }
        catch (JsonException failure)
        {
            // Only a JSON parse failure is caught. The reason is tagged "manifest" so the caller
            // can tell it apart from a "registry" failure.
            return Unmeasured(input.Project, checkoutPath, head, at,
                ScopeText.Of("scope.wizard.unmeasured",
                    $"{input.Project}: harita cozulemedi ({failure.Message})",
                    ("what", "manifest"), ("subject", input.Project), ("error", failure.Message)));
        }

        // Uygulamalar: registry okunusu — eski/yeni/kayitsiz etiketi bu katmanda alinir.
        var apps = RegistryApps(registry)
            .Select(app =>
            {
                // The tag is chosen in order. A legacy key for the app gives "eski". Otherwise a
                // migrated layout, or any area whose App equals this app, gives "yeni". Anything
                // else is "kayitsiz". For example, app "Web" with an area whose App is "web" and
                // no legacy key gets "yeni".
                var layout = ScopeAppWizard.Lay(AppInput(input, app, input.Text), null);
                var tag = areas.LegacyKeyOf(app) is not null ? "eski"
                    : layout.Migrated || areas.Areas.Values.Any(a => Same(a.App, app)) ? "yeni"
                    : "kayitsiz";
                // Blockers pointing at "$panel" become plain panel text and all others stay as
                // Needs, so each blocker lands in exactly one of the two lists.
                var blockers = layout.Blockers.Where(b => b.Goto != "$panel").ToList();
                var panel = layout.Blockers.Where(b => b.Goto == "$panel").Select(b => b.Text).ToList();
                return new ScopeProjectWizardApp(app, tag, blockers, panel);
            })
            .ToList();
        // First setup. Each app is re-measured with empty text and no evidence, the repair-only
        // lists are empty, and FirstRun is "ilk-kurulum".
        if (input.File is null)
        {
            // Ilk kurulum (hic harita yok): her uygulamanin hazirlik olcumu sunulur.
            return new ScopeProjectWizardResult(
                input.Project, checkoutPath, head, at,
                Why: null,
                Apps: apps,
                Shared: [],
                RootFiles: ScopeProjectWizardRootFiles.Empty,
                Unregistered: [],
                NextSubject: [],
                FirstRun: "ilk-kurulum",
                Preparation: apps.Select(a => ScopeAppWizard.Measure(
                    AppInput(input, a.App, ""), checkoutPath, head, at, NoEvidence)).ToList(),
                UnownedDirs: []);
        }

        // RootFiles reads the map text a second time through OutsideRoots. Its own parse or tree
        // failure is reported inside RootFiles.Why and does not make the whole result unmeasured.
        var rootFiles = RootFiles(input);
        var unregistered = Unregistered(areas, registry);

        // Muracaat kabugunun girdileri tek sirayla sunulur.
        var subjects = new List<ScopeWizardSubject>();
        // At most one "repo-koku" subject is added, however many undeclared root files exist. Each
        // code dir and each unregistered key then gets its own subject, in that order.
        if (rootFiles.Undeclared.Count > 0)
        {
            subjects.Add(new ScopeWizardSubject("repo-koku", "repo-koku"));
        }
        subjects.AddRange(rootFiles.Code.Select(c => new ScopeWizardSubject(c.Path, "kod-dizini")));
        subjects.AddRange(unregistered.Select(u => new ScopeWizardSubject(u.Key, "panelde-yok")));

        // Repair result: FirstRun is "onarim", Preparation is empty, and the unowned directories
        // come from the same file.
        return new ScopeProjectWizardResult(
            input.Project, checkoutPath, head, at,
            Why: null,
            Apps: apps,
            Shared: Shared(areas),
            RootFiles: rootFiles,
            Unregistered: unregistered,
            NextSubject: subjects,
            FirstRun: "onarim",
            Preparation: [],
            UnownedDirs: UnownedDirs(input.File, input.Tree));
    }

    /// <summary>Haritadaki kodsuz dizin bildirimleri (bkz.
    /// <see cref="WorktreeScopesFile.Unowned"/>): yalniz dizin olanlar, prefix sirasiyla;
    /// gerekce metni bildirimin daraltilmis seritlere girip girmedigini soyler.</summary>
    internal static IReadOnlyList<ScopeProjectWizardUnownedDir> UnownedDirs(
        WorktreeScopesFile file,
        IBuildTreeView tree)
    {
        // Declarations that are not directories are dropped before sorting. The note shown for
        // each remaining one depends only on Materialize.
        return file
            .Unowned()
            .Where(d => IsUnownedDirectory(d, tree))
            .OrderBy(d => d.Prefix, StringComparer.OrdinalIgnoreCase)
            .Select(d => new ScopeProjectWizardUnownedDir(d.Prefix, d.Gate, d.Materialize, d.Materialize
                ? ScopeText.Of("scope.wizard.unowned.materialized",
                    $"{d.Prefix} daraltilmis her seridin agacina girer; kullanim olculmez",
                    ("path", d.Prefix))
                : ScopeText.Of("scope.wizard.unowned.narrowed",
                    $"{d.Prefix} daraltilmis seritlerde yok: sparse cone kok dosyalarini getirir, kok dizinlerini getirmez",
                    ("path", d.Prefix))))
            .ToList();
    }

    /// <summary>Kodsuz dizin bildirimi bir dizin mi: bildirim kendini dizin diye
    /// bildiriyorsa ya da HEAD agacinda prefix'in altinda (prefix'in kendisi olmayan)
    /// en az bir dosya varsa. Agac okunamazsa dizin sayilmaz.</summary>
    internal static bool IsUnownedDirectory(WorktreeScopeUnownedDeclaration declaration, IBuildTreeView tree)
    {
        // A declaration that says it is a directory short-circuits. Otherwise, with prefix
        // "tools", a HEAD file "tools/a.txt" counts, as RepoPaths.Covers decides, but a file named
        // exactly "tools" does not. A null file list yields false.
        return declaration.IsDirectory
            ? true
            : tree.Files is { } files && files.Any(f =>
            {
                var relative = RepoPaths.Relative(f);
                return !string.Equals(relative, declaration.Prefix, StringComparison.OrdinalIgnoreCase)
                    && RepoPaths.Covers(declaration.Prefix, relative);
            });
    }

    /// <summary>Registry okunusundan uygulama listesi: modulsuz sahip satirlarinin
    /// uygulamalari, tekil ve sirali.</summary>
    internal static IReadOnlyList<string> RegistryApps(CodeAreaRegistryScopes registry) =>
        registry.Owners
            .Where(o => o.Module is null)
            .Select(o => o.App)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// The text argument is separate from input.Text so that first setup can pass "" while layout
    /// passes the real map text.
    /// </summary>
    internal static ScopeAppWizard.Input AppInput(Input input, string app, string? text) =>
        new(input.Project, app, text, input.Tree, input.Registry, input.AppPaths);

    /// <summary>
    /// Leaves FirstRun, Preparation and UnownedDirs null, unlike the first-setup and repair
    /// results, which always set them. That null state is what marks an unmeasured result.
    /// </summary>
    private static ScopeProjectWizardResult Unmeasured(
        string project,
        string checkoutPath,
        string head,
        DateTimeOffset at,
        ScopeText why) =>
        new(project, checkoutPath, head, at, why, [], [], ScopeProjectWizardRootFiles.Empty, [], [],
            null, null, null);

    /// <summary>
    /// Rows are sorted by area key. An area is locked when it is common or when it already has at
    /// least one user, so only unused non-common areas stay free to toggle.
    /// </summary>
    internal static IReadOnlyList<ScopeProjectWizardShared> Shared(WorktreeAreaMap areas) =>
        areas.Areas.Values
            .OrderBy(a => a.Key, StringComparer.OrdinalIgnoreCase)
            .Select(area =>
            {
                var users = areas.UsersOf(area.Key).ToList();
                return new ScopeProjectWizardShared(
                    area.Key,
                    area.IsCommon,
                    Locked: area.IsCommon || users.Count > 0,
                    area.Sharing?.Label,
                    area.Sharing?.About,
                    users);
            })
            .ToList();

    /// <summary>
    /// OutsideRoots is called before the null-file check so that a parse failure is caught here.
    /// With no file, the null-conditional yields null without throwing, and Empty is returned.
    /// </summary>
    internal static ScopeProjectWizardRootFiles RootFiles(Input input)
    {
        IReadOnlyList<WorktreeScopeOutsidePath>? outside;
        try
        {
            outside = input.File?.OutsideRoots(input.Tree);
        }
        catch (JsonException failure)
        {
            // Harita cozulemezse repo koku olculemedi olarak doner.
            return new ScopeProjectWizardRootFiles([], [], ScopeText.Of("scope.wizard.unmeasured",
                $"{input.Project}: repo koku OLCULEMEDI ({failure.Message})",
                ("what", "manifest"), ("subject", input.Project), ("error", failure.Message)), []);
        }

        if (input.File is null)
        {
            return ScopeProjectWizardRootFiles.Empty;
        }

        // At this point File exists, so a null here means OutsideRoots gave nothing or the HEAD
        // tree has no file list. Either way the result is reported as unmeasured with the tree's
        // absence reason.
        if (outside is null || input.Tree.Files is not { } tree)
        {
            return new ScopeProjectWizardRootFiles([], [], ScopeText.Of("scope.wizard.unmeasured",
                $"{input.Project}: HEAD agaci okunamadi ({input.Tree.FilesAbsence}); repo koku OLCULEMEDI",
                ("what", "tree"), ("subject", input.Project), ("error", input.Tree.FilesAbsence)), []);
        }
        // Relative paths of the project manifests in HEAD, deduplicated. Any outside path that
        // covers one of them can become a code dir.
        var projects = tree
            .Where(WorktreeScopesFile.IsProjectManifest)
            .Select(RepoPaths.Relative)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Proje manifesti kapsayan ve bildirilmemis (ya da yuzeysiz, varsayilan kapili)
        // kok yollari kod dizinidir; kalanlar bildirilmis/bildirilmemis kok dosyalaridir.
        var undeclared = outside.Where(o =>
                (!o.IsDeclared || (o.Surface is null && ScopeProjectWizardRootFilesChoice.IsDefaultGate(o.Gate)))
            && projects.Any(p => RepoPaths.Covers(o.Path, p)))
            .ToList();
        // Code dirs are removed before the rest are split into undeclared and declared root files,
        // so no path appears in both Code and the root-file lists.
        var roots = outside.Except(undeclared).ToList();
        // Creates counts the manifests under the path. For example, an undeclared "svc" covering
        // two manifests reports Creates 2.
        return new ScopeProjectWizardRootFiles(
            roots.Where(o => !o.IsDeclared).ToList(),
            roots.Where(o => o.IsDeclared).ToList(),
            Why: null,
            Code: undeclared.Select(o => new ScopeProjectWizardCodeDir(
                    o.Path,
                    o.IsDirectory,
                    Creates: projects.Count(p => RepoPaths.Covers(o.Path, p)),
                    GateImposed: o.Gate))
                .ToList());
    }

    /// <summary>Haritadan dusmus kayitlar: eski anahtarlar ve panelde (registry'de) sahibi
    /// olmayan anahtarlar. Otomatik eleme yok; her biri icin silme sorulur.</summary>
    internal static IReadOnlyList<ScopeProjectWizardUnregistered> Unregistered(
        WorktreeAreaMap areas,
        CodeAreaRegistryScopes registry)
    {
        // Every legacy key is listed whether or not the registry knows it.
        var legacy = areas.LegacyKeys.Select(k => (Key: k, Legacy: true));
        // Area keys and use keys count as orphans only when the registry has no owner for them and
        // they are not legacy, so a legacy key is never reported twice from this side.
        var orphans = areas.Areas.Keys.Concat(areas.Uses.Keys)
            .Where(k => registry.Owner(k) is null && areas.LegacyKeyOf(k) is null)
            .Select(k => (Key: k, Legacy: false));
        // Legacy entries come first in the concatenation and DistinctBy keeps the first
        // occurrence, so a key found both ways keeps Legacy true. Entries are then sorted by key.
        return legacy.Concat(orphans)
            .DistinctBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
            .OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
            .Select(k => new ScopeProjectWizardUnregistered(
                k.Key,
                ScopeText.Of("scope.wizard.unregistered", k.Legacy
                        ? $"haritada eski '{k.Key}' anahtari var (eski app -> scope kaydi okunmaz); anahtar silinsin mi?"
                        : $"haritada '{k.Key}' kaydi var, panelde yok (ya da arsivli); kayit silinsin mi?",
                    ("key", k.Key), ("legacy", k.Legacy))))
            .ToList();
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
