/*
 * Measures a project's registered clone, previews proposed edits to its scopes manifest and
 * applies them through a commit. Every public path finds the clone, measures HEAD and reads the
 * app registry. It then builds an input that includes each app's resolved path, composes a result
 * with ScopeWizardComposer and evaluates it with ScopeWizardChecks. App flows also gather git
 * evidence for each path: the files that mention it and the commits that added or dropped it.
 * Previews wrap the evaluation with blockers and a commit title. Apply paths pass ScopeCloneApply
 * a callback that turns a fresh measurement into a plan through Setup and Plan.
 */
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Options;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Kod haritası sihirbazının servis tarafı: ölç, önizle, uygula.
/// </summary>
public sealed partial class ScopeSplitWizardService
{
    /// <summary>
    /// Looking up open phases on the task server reuses the gateway probe's timeout, so a slow
    /// server delays a preview by at most that long.
    /// </summary>
    private static readonly TimeSpan OpenPhasesTimeout = GatewayProbe.Timeout;

    /// <summary>
    /// Finds each project's clone, measures it and commits plans built by the apply callbacks.
    /// </summary>
    private readonly ScopeCloneApply clones;
    private readonly ScopeRegistryReader registryReader;
    /// <summary>
    /// Runs the git grep and git log commands, with the clone directory as the working directory.
    /// </summary>
    private readonly IProcessRunner runner;
    /// <summary>
    /// Holds the stored app-path keys, loaded once for each AppPathsOf call.
    /// </summary>
    private readonly SqliteAppPathsStore appPaths;
    private readonly IOptions<ConductorOptions> options;
    /// <summary>
    /// Used only to fill in open phases when an evaluation reports losses.
    /// </summary>
    private readonly ITaskServerClient taskServer;

    public ScopeSplitWizardService(
        ScopeCloneApply clones,
        ScopeRegistryReader registryReader,
        IProcessRunner runner,
        SqliteAppPathsStore appPaths,
        IOptions<ConductorOptions> options,
        ITaskServerClient taskServer)
    {
        this.clones = clones;
        this.registryReader = registryReader;
        this.runner = runner;
        this.appPaths = appPaths;
        this.options = options;
        this.taskServer = taskServer;
    }

    /// <summary>Klon içindeki manifest dosyasının yolu.</summary>
    private string ScopesFile => options.Value.Worktree.ScopesFile;

    /// <summary>
    /// Projenin klonunu ÖLÇ — düzenlemesiz okuma. Klon ölçülemezse
    /// <c>scope.wizard.unmeasured</c> hatasıyla boş bir sonuç döner.
    /// </summary>
    public async Task<ScopeProjectWizardResult> MeasureProjectAsync(string project, CancellationToken ct)
    {
        // The timestamp is taken before measuring, so it marks when the request started.
        var at = DateTimeOffset.UtcNow;
        var (clone, measured, failure) = await BaseAsync(project, ct);
        if (failure is not null)
        {
            // A failed measurement still returns a result, not an exception, carrying the base
            // commit if HEAD was read, plus empty lists and null sections.
            return new(project, clone, measured?.BaseCommit, at, failure,
                [], [], ScopeProjectWizardRootFiles.Empty, [], [], null, null, null);
        }

        var registry = await registryReader.ReadAsync(project, ct);
        // A null failure from BaseAsync means measured is present with a manifest and a tree file
        // list, so the null-forgiving operators hold.
        return ScopeProjectWizard.Measure(ProjectInput(project, measured!, registry), clone!, measured!.BaseCommit, at);
    }

    /// <summary>
    /// Bir App'i ÖLÇ: yollarını hangi dosyalar okuyor (git grep) ve yolu
    /// scopes.json'a hangi commit ekledi ya da düşürdü (git log -S).
    /// </summary>
    public async Task<ScopeAppWizardResult> MeasureAppAsync(
        string project, string app, CancellationToken ct)
    {
        var at = DateTimeOffset.UtcNow;
        var (clone, measured, failure) = await BaseAsync(project, ct);
        if (failure is not null)
        {
            // Uses the same failure text as project measurement, so callers see one error code for
            // an unmeasured clone.
            return ScopeAppWizard.Unmeasured(project, app, clone, measured?.BaseCommit, at, failure);
        }

        var registry = await registryReader.ReadAsync(project, ct);
        var input = AppInput(project, app, measured!, registry);
        // Evidence is built from the same input that is measured, so probe keys and paths match
        // the result's entries.
        return ScopeAppWizard.Measure(input, clone!, measured!.BaseCommit, at,
            await EvidenceAsync(clone!, input, ct));
    }

    /// <summary>
    /// Kod haritası sihirbazı (app türü): ÖNİZLEME — HİÇBİR YAZMA YOK, COMMIT YOK.
    /// </summary>
    public async Task<ScopeWizardPreview> PreviewAppAsync(ScopeAppWizardRequest request, CancellationToken ct)
    {
        var (clone, measured, failure) = await BaseAsync(request.Project, ct);
        // Besides the failure, this narrows Manifest and Tree to non-null, so the lines below can
        // pass them without checks.
        if (failure is not null || measured?.Manifest is null || measured.Tree is null)
        {
            return Rejected(clone, measured, failure);
        }

        var registry = await registryReader.ReadAsync(request.Project, ct);
        var input = AppInput(request.Project, request.App, measured, registry);
        // Composing yields the proposed manifest result, the gates passed to the checks and the
        // step questions returned in the preview.
        var composed = ScopeWizardComposer.ComposeApp(request, input, await EvidenceAsync(clone!, input, ct));
        // The check compares the composed result with the current manifest and counts only the
        // requested app as in scope.
        var evaluation = ScopeWizardChecks.Check(
            measured.Manifest, composed.Result, request.Project, request.App, InScope(request.App),
            composed.Gates, registry, measured.Tree, ScopesFile, request.Drops);
        // The label "app X" becomes the start of the commit title built in Preview.
        return Preview(
            clone!, measured, await WithOpenPhasesAsync(request.Project, evaluation, ct),
            "app " + request.App, ScopesFile, steps: composed.Steps);
    }

    /// <summary>
    /// Kod haritası sihirbazı (app türü): UYGULA.
    /// </summary>
    public async Task<ScopeApplyReport> ApplyAppAsync(ScopeAppWizardRequest request, CancellationToken ct)
    {
        // Apply has no preview envelope to report into, so a missing clone throws a rejection
        // whose text says nothing was written.
        var clone = clones.CloneOf(request.Project)
                    ?? throw CloneMissing(request.Project);

        var registry = await registryReader.ReadAsync(request.Project, ct);
        // This measurement is used only to gather git evidence before committing. ApplyAsync
        // passes its own measurement to the callback below.
        var measured = await clones.MeasureAsync(request.Project, clone, ct, ScopeStepEdit.ReadsContent);
        // Without a manifest or tree no probes can be built, so evidence is empty. Setup in the
        // callback then returns an empty plan or a rejection before evidence is used.
        var evidence = measured?.Manifest is not null && measured.Tree is not null
            ? await EvidenceAsync(clone, AppInput(request.Project, request.App, measured, registry), ct)
            : new Dictionary<(string Key, string Path), ScopeAppWizard.Evidence>();
        return await clones.ApplyAsync(request.Project, clone, request.BaseCommit,
            request.CommitMessage, measured =>
            {
                // Setup runs first. A non-null plan means either nothing was measured or this is a
                // first setup, and both end the callback before composing.
                var setup = Setup(measured, ScopesFile);
                if (setup is not null)
                {
                    return setup;
                }
                // Dikilen her seçim BURADA kanıta yeniden sorulur — imzalı liste
                // commit anı kanıtı değildir.
                var composed = ScopeWizardComposer.ComposeApp(
                    request, AppInput(request.Project, request.App, measured, registry), evidence);
                // Tree is non-null here because Setup returns null only when Manifest and Tree are
                // both present. Plan turns an evaluation without text or diff into a rejection.
                return Plan(ScopeWizardChecks.Check(
                    measured.Manifest, composed.Result, request.Project, request.App,
                    InScope(request.App), composed.Gates, registry, measured.Tree!, ScopesFile,
                    request.Drops));
            }, ct, ScopeStepEdit.ReadsContent);
    }

    /// <summary>
    /// Kod haritası sihirbazı (kurulum/proje türü): ÖNİZLEME — HİÇBİR YAZMA YOK.
    /// </summary>
    public async Task<ScopeWizardPreview> PreviewProjectAsync(ScopeProjectWizardRequest request, CancellationToken ct)
    {
        var (clone, measured, failure) = await BaseAsync(request.Project, ct);
        if (failure is not null || measured?.Manifest is null || measured.Tree is null)
        {
            return Rejected(clone, measured, failure);
        }

        var registry = await registryReader.ReadAsync(request.Project, ct);
        var input = ProjectInput(request.Project, measured, registry);
        // An empty or whitespace manifest means first setup. A setup manifest is composed and
        // returned for download with manifest: true, and no open phases are looked up.
        if (string.IsNullOrWhiteSpace(measured.Manifest))
        {
            var setupComposed = ScopeWizardComposer.ComposeSetup(request, input);
            return Preview(clone!, measured, ScopeWizardChecks.Check(
                measured.Manifest, setupComposed.Result, request.Project, null, null, setupComposed.Gates,
                registry, measured.Tree, ScopesFile, request.Drops), "kurulum", ScopesFile,
                manifest: true);
        }

        // A project edit carries no gates, so an empty gate list is passed to the checks.
        var composed = ScopeWizardComposer.ComposeProject(request, input);
        var evaluation = ScopeWizardChecks.Check(
            measured.Manifest, composed, request.Project, null, null, [], registry, measured.Tree, ScopesFile,
            request.Drops);
        return Preview(clone!, measured, await WithOpenPhasesAsync(request.Project, evaluation, ct), "proje", ScopesFile);
    }

    /// <summary>
    /// Kod haritası sihirbazı (proje türü): UYGULA.
    /// </summary>
    public async Task<ScopeApplyReport> ApplyProjectAsync(ScopeProjectWizardRequest request, CancellationToken ct)
    {
        var clone = clones.CloneOf(request.Project)
                    ?? throw CloneMissing(request.Project);

        // The registry is read once, before ApplyAsync, and reused inside the callback.
        var registry = await registryReader.ReadAsync(request.Project, ct);
        return await clones.ApplyAsync(request.Project, clone, request.BaseCommit,
            request.CommitMessage, measured =>
            {
                // Same guard as the app apply path, and it must run before the composition that
                // relies on Tree.
                var setup = Setup(measured, ScopesFile);
                if (setup is not null)
                {
                    return setup;
                }

                var composed = ScopeWizardComposer.ComposeProject(
                    request, ProjectInput(request.Project, measured, registry));
                return Plan(ScopeWizardChecks.Check(
                    measured.Manifest, composed, request.Project, null, null, [], registry,
                    measured.Tree!, ScopesFile, request.Drops));
            }, ct, ScopeStepEdit.ReadsContent);
    }

    /// <summary>
    /// Kayıplar varsa aşama sorularını görev sunucusundan doldurur; yoksa
    /// değerlendirmeyi olduğu gibi döndürür.
    /// </summary>
    private async Task<ScopeWizardChecks.Evaluation> WithOpenPhasesAsync(
        string project, ScopeWizardChecks.Evaluation evaluation, CancellationToken ct)
    {
        // A null or empty loss list skips the network call entirely.
        if (evaluation.Losses is not { Count: > 0 })
        {
            return evaluation;
        }

        // A non-destructive copy replaces only Losses and leaves every other part of the
        // evaluation as it was.
        return evaluation with
        {
            Losses = await ScopeWizardOpenPhases.FillAsync(
                taskServer, project, evaluation.Losses, OpenPhasesTimeout, ct),
        };
    }

    /// <summary>Sihirbaz ortak öncesi: kayıtlı klon ve HEAD ölçüsü; ölçülemezse hata metni.</summary>
    private async Task<(string? Clone, ScopeCloneBase? Measured, ScopeText? Failure)> BaseAsync(
        string project, CancellationToken ct)
    {
        var clone = clones.CloneOf(project);
        if (clone is null)
        {
            // The params what, subject and error let a client render the message itself. Here the
            // subject is the project, because no clone path exists.
            return (null, null, ScopeText.Of("scope.wizard.unmeasured", project + ": projenin bu makinede kayitli klonu yok",
                new("what", "clone"), new("subject", project), new("error", "projenin bu makinede kayitli klonu yok")));
        }

        // ReadsContent asks the measurement to include file content, which is the same option the
        // apply paths use.
        var measured = await clones.MeasureAsync(project, clone, ct, ScopeStepEdit.ReadsContent);
        // Success needs both a manifest, which may be an empty string on first setup, and a
        // readable file list. A tree without files is not a measurement.
        if (measured?.Manifest is not null && measured.Tree?.Files is not null)
        {
            return (clone, measured, null);
        }

        // Manifest yok ya da ağaç okunamadı: ağacın yokluğu ölçü değildir.
        var defect = measured!.Tree?.FilesAbsence ?? measured.Blockers.LastOrDefault()?.Detail ?? "HEAD okunamadi";
        // The reported defect is chosen in order: the tree's stated reason for missing files, then
        // the detail of the last measurement blocker, then a fixed "HEAD okunamadi".
        return (clone, measured, ScopeText.Of("scope.wizard.unmeasured", $"{clone}: klon OLCULEMEDI ({defect})",
            new("what", "clone"), new("subject", clone), new("error", defect)));
    }

    /// <summary>App ölçümü ve değerlendirmesinin ortak girdisi.</summary>
    private ScopeAppWizard.Input AppInput(
        string project, string app, ScopeCloneBase measured, ScopeRegistryApps registry)
        => new(project, app.Trim(), measured.Manifest ?? "", measured.Tree!, registry.Areas,
            AppPathsOf(project, measured.ClonePath, registry.Apps, measured.Tree!.Files ?? []));

    /// <summary>Proje önerisinin ölçüm ve değerlendirme ortak girdisi.</summary>
    private ScopeProjectWizard.Input ProjectInput(
        string project, ScopeCloneBase measured, ScopeRegistryApps registry)
        => new(project, measured.Manifest ?? "", measured.Tree!, registry.Areas,
            AppPathsOf(project, measured.ClonePath, registry.Apps, measured.Tree!.Files ?? []));

    /// <summary>
    /// Kayıtlı her app için kaydedilmiş yolu ağaçtaki gerçek dosyaya çözer;
    /// çözülemeyen app listeye girmez.
    /// </summary>
    private Dictionary<string, string> AppPathsOf(
        string project, string clonePath, IReadOnlySet<string> registry, IReadOnlyList<string> files)
    {
        // Keys are compared case-insensitively, so apps that differ only by case share one entry
        // and the later one wins.
        var canonical = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A null registry yields an empty map, so the inputs simply carry no app paths.
        if (registry is null)
        {
            return canonical;
        }

        // The whole app-path store is loaded once and searched for every app, not reloaded per
        // app.
        var keys = appPaths.Load();
        foreach (var app in registry)
        {
            // Each app's key is built with a null third part and resolved against the clone path
            // and HEAD file list. Null means it could not be resolved, and the app is left out.
            var resolved = LegacyAppPathCone.Resolve(
                keys, AppPathResolver.BuildKey(project, app, null), clonePath, files);
            if (resolved is not null)
            {
                canonical[app] = resolved;
            }
        }

        return canonical;
    }

    /// <summary>Değerlendirmede kapsamda sayılan tek app.</summary>
    private static HashSet<string> InScope(string app) => new(StringComparer.OrdinalIgnoreCase) { app.Trim() };

    /// <summary>
    /// Her inert olmayan yol için kanıt: gerekiyorsa onu okuyan dosyalar (git grep),
    /// ardından yolu ekleyen ve düşüren commit'ler.
    /// </summary>
    private async Task<IReadOnlyDictionary<(string Key, string Path), ScopeAppWizard.Evidence>> EvidenceAsync(
        string clone, ScopeAppWizard.Input input, CancellationToken ct)
    {
        var found = new Dictionary<(string Key, string Path), ScopeAppWizard.Evidence>();
        // Inert probes are skipped, so they have no entry in the evidence map at all.
        foreach (var probe in ScopeAppWizard.Probes(input).Where(probe => !probe.Inert))
        {
            // Readers stays null when no search is needed, which differs from an empty list
            // meaning the search found nothing.
            IReadOnlyList<string>? readers = null;
            string? error = null;
            if (probe.NeedsSearch)
            {
                (readers, error) = await SearchAsync(clone, probe.Path, probe.Root, ct);
            }

            // The add/drop commit lookup runs for every non-inert probe, whether or not it was
            // searched.
            var (addedBy, lostBy) = await SourcesAsync(clone, probe.Path, ct);
            // Entries are keyed by (Key, Path). A repeated pair overwrites the earlier evidence.
            found[(probe.Key, probe.Path)] = new(readers, error, addedBy, lostBy);
        }

        return found;
    }

    /// <summary>Literali içeren dosyalar — bulundu, bulunamadı ya da hata.</summary>
    private async Task<(IReadOnlyList<string>? Readers, string? Error)> SearchAsync(
        string clone, string path, string root, CancellationToken ct)
    {
        var search = await runner.RunAsync("git",
            ["grep", "-l", "-F", "-e", path, "HEAD", "--", ":(glob)" + root + "/**/*.cs"], clone, ct: ct);
        if (search.Success)
        {
            // Searching a tree prefixes each name with "HEAD:", so "HEAD:src/App/Foo.cs" becomes
            // "src/App/Foo.cs". Names are then sorted case-insensitively for stable output.
            return (search.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(line => line.StartsWith("HEAD:", StringComparison.Ordinal) ? line[5..] : line)
                    .Order(StringComparer.OrdinalIgnoreCase).ToList(), null);
        }

        // stderr'siz exit 1 = eşleşme yok.
        return search.ExitCode == 1 && string.IsNullOrWhiteSpace(search.Stderr)
            ? ([], null)
            : (null, $"git grep exit {search.ExitCode}: {search.Stderr.Trim()}");
    }

    /// <summary>
    /// Yolu scopes.json'a ekleyen ve ondan düşüren commit'ler. Tek commit varsa
    /// yalnız ekleyen döner; hiç yoksa ya da git başarısızsa (null, null).
    /// </summary>
    private async Task<(ScopeAppWizardSource? AddedBy, ScopeAppWizardSource? LostBy)> SourcesAsync(
        string clone, string path, CancellationToken ct)
    {
        // The format prints the short hash and subject separated by the 0x1f unit separator. -S
        // wraps the path in double quotes, so it matches the JSON string literal only in commits
        // to the scopes file that change how often it occurs.
        var log = await runner.RunAsync("git",
            ["log", "--format=%h%x1f%s", "-S\"" + path + "\"", "HEAD", "--", ScopesFile], clone, ct: ct);
        // A failed git log returns no sources and no error text, unlike SearchAsync.
        if (!log.Success)
        {
            return (null, null);
        }

        // Lines that SourceOf cannot parse are dropped before counting.
        var rows = log.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(SourceOf).OfType<ScopeAppWizardSource>().ToList();
        // Three rows [c, b, a] give added by a and lost by c. A single row is always reported as
        // the adder.
        return rows.Count switch
        {
            0 => (null, null),
            1 => (rows[0], null),

            // git log newest → oldest: son satır EKLEYEN, ilk satır DÜŞÜREN.
            _ => (rows[^1], rows[0]),
        };
    }

    /// <summary>Tek log satırından (kısa hash, konu) commit kaynağı; konu başındaki referans ve faz ayrıştırılır.</summary>
    internal static ScopeAppWizardSource? SourceOf(string line)
    {
        // Splitting into at most two parts keeps any 0x1f inside the subject as part of the
        // subject.
        var parts = line.Split('\x1f', 2);
        // A line with no separator or an empty hash is not a commit row.
        if (parts.Length < 2 || parts[0].Length == 0) return null;
        // "ABC-12 Faz 3 tidy" gives ref "ABC-12" and phase 3, and "T#45 Faz 2" gives ref "T#45". A
        // subject without this prefix gives null for both.
        var match = CommitRef().Match(parts[1]);
        // A phase number too large for int fails TryParse, so phase is null while the ref is still
        // kept.
        int? phase = match.Success && int.TryParse(match.Groups["phase"].Value, out var number) ? number : null;
        return new(parts[0], parts[1], match.Success ? match.Groups["ref"].Value : null, phase);
    }

    /// <summary>Commit konusunun başındaki görev referansı ve faz numarası.</summary>
    [GeneratedRegex(@"^(?<ref>[A-Z][A-Z0-9]*-\d+|T#\d+)\s+Faz\s+(?<phase>\d+)")]
    private static partial Regex CommitRef();

    /// <summary>Ölçü yoksa boş plan; manifest boşsa (ilk kurulum) ret; aksi halde null.</summary>
    internal static ScopeClonePlan? Setup(ScopeCloneBase? measured, string scopesFile)
    {
        // With no manifest or tree there is nothing to edit, so the plan is empty and carries no
        // rejection.
        if (measured?.Manifest is null || measured.Tree is null)
        {
            return new([]);
        }

        // A whitespace manifest is a first setup. It is rejected because the setup manifest is
        // only offered for download by the project preview.
        return !string.IsNullOrWhiteSpace(measured.Manifest)
            ? null
            : new([], Invalid: ConductorException.Rejected("scope.wizard.apply.setup",
                $"klonun {scopesFile} dosyasi yok (ilk kurulum): conductor yazmaz, manifest proje " +
                "sihirbazinin kurulum onizlemesinden indirilir. Hicbir sey YAZILMADI."));
    }

    /// <summary>Değerlendirmeden commit planı; metin ya da diff yoksa ret.</summary>
    internal static ScopeClonePlan Plan(ScopeWizardChecks.Evaluation evaluation)
        => evaluation is { Text: not null, Diff: not null }
            ? new(evaluation.Blockers, evaluation.Text, evaluation.Diff)
            : new(evaluation.Blockers, Invalid: ConductorException.Rejected(
                evaluation.Error?.Code ?? "scope.wizard.edit.invalid",
                (evaluation.Error?.Text ?? "set uygulanamadi") + ". Hicbir sey YAZILMADI.",
                null, evaluation.Error?.Params ?? ErrorParams.Of(("error", null))));

    /// <summary>Önizleme zarfı.</summary>
    internal static ScopeWizardPreview Preview(
        string clone, ScopeCloneBase measured, ScopeWizardChecks.Evaluation evaluation, string label, string scopesFile,
        bool manifest = false, IReadOnlyList<ScopeAppWizardStepQuestion>? steps = null)
    {
        // Blockers are computed once and used both for the envelope and to decide whether the
        // setup manifest is returned.
        var blockers = Gates(evaluation, measured);
        // The commit title and losses are filled only when the evaluation produced manifest text.
        // Without text the preview shows no title and no losses.
        return new(evaluation.Entry, evaluation.Diff, [], evaluation.Error?.Text,
            clone, measured.Branch, measured.BaseCommit, blockers,
            evaluation.Outcome, evaluation.Error?.Code, evaluation.Error?.Params,
            manifest ? SetupManifest(evaluation, blockers) : null, scopesFile,
            CommitTitle: evaluation.Text is null ? null : Title(label, measured.Manifest ?? "", evaluation.Text),
            Produced: evaluation.Produced, Removed: evaluation.Removed,
            Losses: evaluation.Text is null ? null : evaluation.Losses, Steps: steps);
    }

    /// <summary>Kurulum manifest'i yalnız ilk kurulumda ve engel yokken döndürülür.</summary>
    internal static string? SetupManifest(
        ScopeWizardChecks.Evaluation? evaluation, IReadOnlyList<ScopeApplyBlocker> blockers)
        => evaluation is { Entry: "ilk-kurulum", Text: { } text } && blockers.Count == 0 ? text : null;

    /// <summary>Önizlemenin engelleri: değişiklik yoksa yalnız o; ilk kurulumda değerlendirmeninkiler; aksi halde ölçününkilerle birlikte.</summary>
    internal static IReadOnlyList<ScopeApplyBlocker> Gates(
        ScopeWizardChecks.Evaluation evaluation, ScopeCloneBase measured)
        => (evaluation.Blockers.FirstOrDefault(b => b.Code == "scope.wizard.unchanged") is { } unchanged)
            ? [unchanged]
            : evaluation.Entry == "ilk-kurulum"
            ? evaluation.Blockers
            : [.. measured.Blockers.Concat(evaluation.Blockers)];

    /// <summary>Önizlemenin başlığı: etiket ve değişen ilk üç girdi.</summary>
    internal static string Title(string label, string baseText, string text)
    {
        // Changes are measured against the current manifest, or against an empty string when none
        // was read.
        var changed = Changed(baseText, text);
        // Five changed entries a to e give ": a, b, c (+2)", so the title becomes "kod haritasi
        // app X: a, b, c (+2)". With no changes the tail is empty.
        var tail = changed.Count > 0
            ? ": " + string.Join(", ", changed.Take(3)) + (changed.Count > 3 ? $" (+{changed.Count - 3})" : "")
            : "";
        return "kod haritasi " + label + tail;
    }

    /// <summary>
    /// Eklenen ya da değişen girdiler, ardından kaldırılanlar. JSON okunamazsa boş liste.
    /// </summary>
    internal static IReadOnlyList<string> Changed(string baseText, string text)
    {
        List<(string Key, JsonElement Value)> before;
        List<(string Key, JsonElement Value)> after;
        try
        {
            before = Entries(baseText);
            after = Entries(text);
        }
        catch (JsonException)
        {
            // If either text fails to parse, the title falls back to the label alone.
            return [];
        }

        // Added or changed entries come first, matched by key case-insensitively and compared by
        // deep JSON equality, then removed keys. Before {A:1,B:2} and after {a:1,C:3} give [C, B].
        return after.Where(a => !before.Any(b => SameEntry(b.Key, a.Key) && JsonElement.DeepEquals(b.Value, a.Value)))
            .Concat(before.Where(b => !after.Any(a => SameEntry(a.Key, b.Key))))
            .Select(entry => entry.Key)
            .ToList();
    }

    /// <summary>Manifest'in üst düzey girdileri; <c>$unowned</c> nesnesi yol başına girdiye açılır.</summary>
    private static List<(string Key, JsonElement Value)> Entries(string text)
    {
        var entries = new List<(string Key, JsonElement Value)>();
        // An empty manifest has no entries, so against a first setup every new entry counts as
        // added.
        if (string.IsNullOrWhiteSpace(text))
        {
            return entries;
        }

        // The document is disposed when the method returns, which is why each kept value is cloned
        // below.
        using var document = JsonDocument.Parse(text);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // The $unowned object is split into one entry per path, so changing one path reports
            // only that path, not the whole object.
            if (SameEntry(property.Name, "$unowned") && property.Value.ValueKind == JsonValueKind.Object)
            {
                // The key becomes "$unowned " followed by the path passed through
                // RepoPaths.Relative. Clone detaches the value from the disposed document.
                entries.AddRange(property.Value.EnumerateObject()
                    .Select(unowned => ("$unowned " + RepoPaths.Relative(unowned.Name), unowned.Value.Clone())));
                continue;
            }

            // Any other top-level property, including a non-object $unowned, stays a single entry.
            entries.Add((property.Name, property.Value.Clone()));
        }

        return entries;
    }

    /// <summary>Girdi adları büyük/küçük harf duyarsız karşılaştırılır.</summary>
    private static bool SameEntry(string left, string right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Used when the clone could not be measured. Entry "onarim" and the measurement's own blockers
    /// tell the client to repair the clone, and it has no diff or title.
    /// </summary>
    private ScopeWizardPreview Rejected(string? clone, ScopeCloneBase? measured, ScopeText? failure)
        => new("onarim", null, [], failure?.Text ?? "klon olculemedi", clone,
            measured?.Branch, measured?.BaseCommit, measured?.Blockers ?? [],
            null, failure?.Code ?? "scope.wizard.unmeasured", failure?.Params, null, ScopesFile);

    /// <summary>
    /// Reuses the blocker detail for a missing clone and adds that nothing was written.
    /// </summary>
    private static ConductorException CloneMissing(string project)
        => ConductorException.Rejected("scope.apply.clone.missing",
            ScopeApplyBlockers.CloneMissing(project).Detail + " Hicbir sey YAZILMADI.");
}
