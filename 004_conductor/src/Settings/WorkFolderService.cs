using System.IO;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Settings.Provisioning;

namespace PriroTec.Conductor.Settings;

/// <summary>
/// Calisma klasorlerinin kaydi ve dogrulamasi: ham girdi <see cref="Validate"/> ile tiplere sinirlanir,
/// on-kosullar (<see cref="RequireReadyAsync"/>: MCP dosyasi git'te ignore olmali) kayittan once kontrol edilir,
/// <see cref="IgnoreLocallyAsync"/> istege bagli yerel ignore ekler. Her dogrulama hatasi
/// <see cref="ConductorException.Rejected"/> ile doner.
/// </summary>
public sealed class WorkFolderService
{
    private readonly IWorkFolderStore _store;
    private readonly GitLocalExclude _git;

    /// <summary>Klasorlu kayit icin gecerli editorler.</summary>
    public static readonly IReadOnlyList<string> Editors = ["claude-code", "cursor"];
    private static readonly IReadOnlyDictionary<string, string> McpFiles =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["claude-code"] = ".mcp.json",   // Claude Code proje-MCP dosyasi
        ["cursor"] = ".cursor/mcp.json"  // Cursor proje-MCP dosyasi
    };

    /// <summary>
    /// Gecerli yuzey kumesi; secilen yuzeyler bu siraya gore duzenlenir.
    /// </summary>
    public static readonly IReadOnlyList<string> Surfaces =
        ExecutionProfileVocabulary.SurfaceMembers;

    /// <summary>
    /// Claude Desktop kaydinin tek gecerli yuzey kumesi: yalniz mcp.
    /// </summary>
    public static readonly IReadOnlyList<string> DesktopSurfaces = ["mcp"];

    /// <summary>Claude Desktop hedefi (sabit; <see cref="ClaudeDesktopTarget"/>).</summary>
    private readonly ClaudeDesktopTarget _desktop;

    /// <summary>Claude Desktop (global host) sabit kayit degeri: yol/ignore cozumu yok, hedef <see cref="_desktop"/>.</summary>
    public const string DesktopEditor = "claude-desktop";

    /// <summary>Sandbox yuzeyinden turetilen yetki.</summary>
    public const string SandboxScope = "{project}:conductor:sandbox";

    /// <summary>Koordinator bayragindan turetilen yetki.</summary>
    public const string CoordinateScope = "{project}:conductor:coordinate";

    /// <summary>Yerel ignore durumu: pattern eklendi.</summary>
    public const string LocalIgnoreAdded = "added";

    /// <summary>Yerel ignore durumu: dosya zaten ignore.</summary>
    public const string LocalIgnoreAlready = "already-ignored";

    /// <summary>Yerel ignore durumu: klasor git deposu degil.</summary>
    public const string LocalIgnoreNoRepository = "no-repository";

    /// <summary>
    /// Kullanicinin secebilecegi yetkiler.
    /// </summary>
    public static readonly IReadOnlyList<string> SelectableScopes =
        ["shared:knowledge-base:write", "{project}:agent-ops:phase-meta-repair"];

    /// <summary>
    /// Klasorden TURETILEN, elle secilemez yetkiler (gonderilirse yok sayilir): coordinate koordinator
    /// bayragindan, sandbox sandbox yuzeyinden gelir.
    /// </summary>
    public static readonly IReadOnlyList<string> DerivedScopes =
        ["{project}:conductor:coordinate", "{project}:conductor:sandbox"];

    /// <summary>
    /// Koordinator girisini acabilen tek editorler.
    /// </summary>
    public static readonly IReadOnlyList<string> CoordinatorEditors = ["claude-code", "claude-desktop"];

    /// <summary>Varsayilan calistirma PAT'i omru (12 sa).</summary>
    public const int DefaultPatLifetimeSeconds = 43200;

    /// <summary>PAT omru alt siniri.</summary>
    public const int MinPatLifetimeSeconds = 60;

    /// <summary>PAT omru ust siniri.</summary>
    public const int MaxPatLifetimeSeconds = 365 * 24 * 60 * 60;

    public WorkFolderService(IWorkFolderStore store, IProcessRunner processRunner, ClaudeDesktopTarget desktop)
    {
        _store = store;
        _desktop = desktop;
        _git = new GitLocalExclude(processRunner, "work.folder");
    }

    /// <summary>Editor icin repo-relative MCP dosyasi; bilinmeyen editor -&gt; <c>null</c>.</summary>
    public static string? McpFileOf(string editor) => McpFiles.TryGetValue(editor, out var file) ? file : null;

    /// <summary>
    /// Turetilen yetkiler: koordinator bayragi coordinate, sandbox yuzeyi sandbox yetkisini ekler.
    /// </summary>
    public static IReadOnlyList<string> DerivedScopesOf(IReadOnlyList<string> surfaces, bool coordinatorMcp)
    {
        var derived = new List<string>();
        if (coordinatorMcp) derived.Add(CoordinateScope);
        if (surfaces.Contains("sandbox", StringComparer.Ordinal)) derived.Add(SandboxScope);
        return derived;
    }

    /// <summary>Kayitli klasorler.</summary>
    public IReadOnlyList<WorkFolder> List() => _store.List();

    /// <summary>
    /// Id ile kaydi al; yoksa <see cref="ConductorException.NotFound"/>.
    /// </summary>
    public WorkFolder Require(int id) =>
        _store.Find(id) ?? throw ConductorException.NotFound(
            "work.folder.not.found", $"calisma klasoru #{id} yok.");

    /// <summary>Sabit Claude Desktop hedefi.</summary>
    public ClaudeDesktopTarget Desktop => _desktop;

    /// <summary>
    /// Ekle veya duzelt: girdiyi <see cref="Validate"/> ile dogrular, on-kosullari
    /// (<see cref="RequireReadyAsync"/>) kontrol eder ve kaydeder. On-kosul uyarisi varsa
    /// <see cref="WorkFolderSaved"/> sonucuna eklenir; uyari kayda engel degildir.
    /// </summary>
    public async Task<WorkFolderSaved> SaveAsync(int? id, string path, string editor, IReadOnlyList<string> projects,
        string role, IReadOnlyList<string> surfaces, bool coordinatorMcp, int? patLifetimeSeconds,
        IReadOnlyList<string> selectedScopes, CancellationToken ct)
    {
        var input = Validate(path, editor, projects, role, surfaces, coordinatorMcp, patLifetimeSeconds, selectedScopes);
        var readiness = await RequireReadyAsync(input.Path, input.Editor, ct);  // on-kosullar (ignore/hedef hazirligi)
        var result = _store.Save(id, input);
        if (result.Missing) throw ConductorException.NotFound("work.folder.not.found", $"calisma klasoru #{id} yok.");
        if (result.DuplicateOf is int duplicateDesktop && input.Editor == DesktopEditor)
            throw ConductorException.Conflict("work.folder.desktop.duplicate",
                $"Claude Desktop kaydi zaten var (#{duplicateDesktop}); makinede tek kayit olur, onu duzenleyin.");
        if (result.DuplicateOf is int duplicateId)
            throw ConductorException.Conflict("work.folder.duplicate",
                $"'{input.Path}' zaten kayitli: calisma klasoru #{duplicateId}.",
                null, ErrorParams.Of(("path", input.Path), ("duplicateId", duplicateId)));
        var saved = result.Saved;
        var warning = readiness.WarningText;
        var warnings = warning is null
            ? (IReadOnlyList<CodedPart>)[]
            : [CodedPart.Of("warnings", null,
                new CodedError(warning.Code, warning.Params), warning.Text)];
        return new WorkFolderSaved(saved, warnings);
    }

    /// <summary>Id ile sil; bilinmeyen id → <see cref="ConductorException.NotFound"/>.</summary>
    public void Delete(int id)
    {
        if (!_store.Delete(id))
            throw ConductorException.NotFound("work.folder.not.found", $"calisma klasoru #{id} yok.");
    }

    /// <summary>
    /// Ham girdiyi tiplere sinirla ve yuzey kumesini adlariyla coz; her hata
    /// <see cref="ConductorException.Rejected"/> ile doner.
    /// </summary>
    public WorkFolderInput Validate(string? path, string? editor, IReadOnlyList<string>? projects,
        string? role, IReadOnlyList<string>? surfaces, bool coordinatorMcp, int? patLifetimeSeconds,
        IReadOnlyList<string>? selectedScopes)
    {
        var editorValue = (editor ?? "").Trim().ToLowerInvariant();
        var isDesktop = editorValue == DesktopEditor;  // global host: yol/ignore yok
        if (!isDesktop && !Editors.Contains(editorValue, StringComparer.Ordinal))
            throw ConductorException.Rejected("work.folder.editor.invalid",
                $"editor '{editor}' gecersiz. Gecerli kume: {string.Join(" | ", Editors)} (klasorsuz kayit: {DesktopEditor}).");
        var normalizedPath = isDesktop ? DesktopPath(path) : FolderPath(path);
        // Bos secim ya da bilinmeyen yuzey adi kaydi reddeder.
        var requested = (surfaces ?? [])
            .Select(s => (s ?? "").Trim().ToLowerInvariant()).ToList();
        if (requested.Count == 0 || requested.Any(s => !Surfaces.Contains(s, StringComparer.Ordinal)))
            throw ConductorException.Rejected("work.folder.surface.invalid",
                $"yuzey kumesi [{string.Join(", ", surfaces ?? [])}] gecersiz: en az bir yuzey secilir. Gecerli kume: {string.Join(" | ", Surfaces)}.");
        var surfaceSet = Surfaces.Where(s => requested.Contains(s, StringComparer.Ordinal)).ToList();
        // Claude Desktop kaydi yalniz mcp yuzeyini tasir.
        if (isDesktop && !surfaceSet.SequenceEqual(DesktopSurfaces))
            throw ConductorException.Rejected("work.folder.desktop.surface",
                $"Claude Desktop kaydi yalniz 'mcp' yuzeyi tasir (global config; profile-sync " +
                $"sandbox iceren kumede Desktop'u reddeder); istenen [{string.Join(", ", surfaceSet)}].");
        var lifetime = patLifetimeSeconds ?? DefaultPatLifetimeSeconds;
        if (lifetime is < MinPatLifetimeSeconds or > MaxPatLifetimeSeconds)
            throw ConductorException.Rejected("work.folder.pat.lifetime.invalid",
                $"PAT suresi {lifetime} sn; aralik {MinPatLifetimeSeconds}-{MaxPatLifetimeSeconds} sn.");
        if (coordinatorMcp && !CoordinatorEditors.Contains(editorValue, StringComparer.Ordinal))
            throw ConductorException.Rejected("work.folder.coordinator.editor",
                $"koordinator girisi yalniz [{string.Join(", ", CoordinatorEditors)}] icin yazilir (profile-sync koordinator " +
                $"modu, runbook § 5); editor '{editorValue}'.");
        var normalizedProjects = (projects ?? [])
            .Select(p => Slug(p, "work.folder.project.invalid", "proje"))
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        if (normalizedProjects.Count == 0)
            throw ConductorException.Rejected("work.folder.projects.empty",
                "en az bir proje secilmeli; agent PAT'inin kumesi klasorun projeleridir (on-secim yok).");
        // Secilen yetkiler: turetilenler atilir, kalanlar secilebilir kumede olmali.
        var requestedScopes = (selectedScopes ?? [])
            .Select(s => (s ?? "").Trim())
            .Where(s => !DerivedScopes.Contains(s, StringComparer.Ordinal))  // turetilen yetki secilmez (yollanirsa yok sayilir)
            .Distinct(StringComparer.Ordinal).ToList();
        var unselectable = requestedScopes.Where(s => !SelectableScopes.Contains(s, StringComparer.Ordinal)).ToList();
        if (unselectable.Count > 0)
            throw ConductorException.Rejected("work.folder.scope.invalid",
                $"secilebilir olmayan yetki: {string.Join(", ", unselectable.Select(u => "'" + u + "'"))}. Gecerli kume: {string.Join(" | ", SelectableScopes)}.");
        return new WorkFolderInput(normalizedPath, editorValue, normalizedProjects,
            Slug(role, "work.folder.role.invalid", "rol"), surfaceSet, coordinatorMcp, lifetime,
            requestedScopes.Concat(DerivedScopesOf(surfaceSet, coordinatorMcp)).Order(StringComparer.Ordinal).ToList());
    }

    // Mutlak yol sart; yol normalize edilir.
    private static string FolderPath(string? path)
    {
        var value = (path ?? "").Trim();
        if (value.Length == 0 || !Path.IsPathFullyQualified(value))
            throw ConductorException.Rejected("work.folder.path.not.absolute",
                $"'{path}' mutlak bir dizin yolu degil.", null, ErrorParams.Of(("path", path)));
        return RepoRootNormalizer.Normalize(value);
    }

    // Desktop kaydinin yolu sunucunun sabit hedefi: bos ya da ayni yol kabul, baska yol reddedilir.
    private string DesktopPath(string? path)
    {
        var value = (path ?? "").Trim();
        if (value.Length > 0 && (!Path.IsPathFullyQualified(value)
            || !string.Equals(RepoRootNormalizer.Normalize(value), _desktop.Root, StringComparison.OrdinalIgnoreCase)))
            throw ConductorException.Rejected("work.folder.desktop.path",
                $"Claude Desktop kaydinin yolu sunucunun sabit hedefidir ('{_desktop.Root}'); '{path}' verilemez. Alani bos birakin.");
        return _desktop.Root;
    }

    /// <summary>
    /// Klasor conductor girisi ister mi: koordinator bayragi ya da sandbox yuzeyi.
    /// </summary>
    public static bool WantsConductorEntry(WorkFolder folder) =>
        folder.CoordinatorMcp || folder.Surfaces.Contains("sandbox", StringComparer.Ordinal);

    /// <summary>
    /// Uygulanmis bir klasorde agent PAT'i koordinator girisi yazildiktan sonra teslim edildiyse giris eskimistir.
    /// </summary>
    public static bool CoordinatorStale(WorkFolder folder, DateTimeOffset? agentPatDeliveredAt) =>
        WantsConductorEntry(folder) && folder.AppliedAt is { } applied
        && agentPatDeliveredAt is { } delivered && delivered > (folder.CoordinatorWrittenAt ?? DateTimeOffset.MinValue);

    /// <summary>
    /// On-kosullar: Desktop icin hedef dizin olusturulur; diger editorlerde dizin var olmali ve MCP dosyasi
    /// git'te ignore olmali. Ignore degilse red; klasor git deposu degilse uyari ile devam.
    /// </summary>
    public async Task<WorkFolderReadiness> RequireReadyAsync(string path, string editor, CancellationToken ct)
    {
        if (editor == DesktopEditor)
        {
            EnsureDesktopRoot();
            return new WorkFolderReadiness(null);
        }
        RequireDirectory(path);
        var mcpFile = RequireMcpFile(editor);
        var state = await ProbeIgnoreAsync(path, mcpFile, ct);
        switch (state)
        {
            case IgnoreState.Ignored:
                return new WorkFolderReadiness(null);
            case IgnoreState.NoRepository:
                return new WorkFolderReadiness(NoRepository(path, mcpFile));
            default:
                throw ConductorException.Rejected("work.folder.mcp.not.ignored",
                    $"'{path}' icinde '{mcpFile}' git'te ignore edilmemis (ya da izleniyor). Dosya PAT tasir; .gitignore'a ekleyin " +
                    $"ya da yerel ignore ekleyin (info/exclude, commit'lenmez); izleniyorsa 'git rm --cached' ile izlemeden cikarin, sonra yeniden deneyin.",
                    null, ErrorParams.Of(("path", path), ("mcpFile", mcpFile)));
        }
    }

    /// <summary>
    /// MCP dosyasini yerel ignore'a (info/exclude, commit edilmez) ekler; sonuc
    /// <see cref="WorkFolderLocalIgnore"/> olarak doner.
    /// </summary>
    public async Task<WorkFolderLocalIgnore> IgnoreLocallyAsync(int id, CancellationToken ct)
    {
        var folder = Require(id);
        if (folder.IsDesktop)
            throw ConductorException.Rejected("work.folder.desktop.no.ignore",
                "Claude Desktop kaydi klasorsuzdur: MCP girisi global config'e yazilir, yerel ignore uygulanmaz.");
        RequireDirectory(folder.Path);
        var mcpFile = RequireMcpFile(folder.Editor);
        var state = await ProbeIgnoreAsync(folder.Path, mcpFile, ct);
        switch (state)
        {
            case IgnoreState.Ignored:
                return new WorkFolderLocalIgnore(LocalIgnoreAlready, null, null,
                    CodedText.Of("work.folder.local.ignore.already.ignored",
                        $"'{mcpFile}' zaten ignore; ekleme yapilmadi.", ("mcpFile", mcpFile)));
            case IgnoreState.NoRepository:
                var warning = NoRepository(folder.Path, mcpFile);
                return new WorkFolderLocalIgnore(LocalIgnoreNoRepository, null, null,
                    new CodedText(warning.Code, warning.Params, warning.Text));
            default:
                // Izlenen dosyayi yerel ignore kapsamaz: once izlemeden cikarilmali.
                var tracked = await _git.OutputAsync(folder.Path, ["ls-files", "--", mcpFile], ct);
                if (tracked.Trim().Length > 0)
                    throw ConductorException.Rejected("work.folder.mcp.tracked",
                        $"'{folder.Path}' icinde '{mcpFile}' git'te izleniyor; yerel ignore izlenen dosyayi kapsamaz ve ekleme yapilmadi. " +
                        $"'git rm --cached -- {mcpFile}' ile izlemeden cikarin (commit gerekir), sonra yeniden deneyin.",
                        null, ErrorParams.Of(("path", folder.Path), ("mcpFile", mcpFile)));
                var (excludePath, pattern, added) = await _git.AddAsync(folder.Path, mcpFile,
                    "conductor calisma klasoru: MCP dosyasi PAT tasir", ct);
                // Eklemeden sonra yeniden dogrula: bir .gitignore '!' kurali yerel ignore'u ezebilir.
                if (await ProbeIgnoreAsync(folder.Path, mcpFile, ct) is not IgnoreState.Ignored)
                    throw ConductorException.Rejected("work.folder.mcp.ignore.overridden",
                        $"'{pattern}' {excludePath} dosyasinda ama '{mcpFile}' hala ignore degil: bir .gitignore '!' kurali yerel " +
                        $"ignore'u eziyor. O kurali kaldirin, sonra yeniden deneyin.",
                        null, ErrorParams.Of(("pattern", pattern), ("excludePath", excludePath), ("mcpFile", mcpFile)));
                return added
                    ? new WorkFolderLocalIgnore(LocalIgnoreAdded, excludePath, pattern,
                        CodedText.Of("work.folder.local.ignore.added",
                            $"'{pattern}' yerel ignore'a eklendi (commit'lenmez).", ("pattern", pattern), ("excludePath", excludePath)))
                    : new WorkFolderLocalIgnore(LocalIgnoreAlready, excludePath, pattern,
                        CodedText.Of("work.folder.local.ignore.already.present",
                            $"'{pattern}' yerel ignore'da zaten vardi.", ("pattern", pattern), ("excludePath", excludePath)));
        }
    }

    // Ignore durumu: ignored / notIgnored / noRepository; depo icinde okunamazsa red.
    private async Task<IgnoreState> ProbeIgnoreAsync(string path, string mcpFile, CancellationToken ct)
    {
        var probe = await _git.ProbeAsync(path, mcpFile, ct);
        if (probe.Ignored is bool ignored)
            return ignored ? IgnoreState.Ignored : IgnoreState.NotIgnored;
        if (GitLocalExclude.IsOutsideAnyRepository(path))
            return IgnoreState.NoRepository;
        throw ConductorException.Rejected("work.folder.not.git",
            $"'{path}' git deposu icinde ama okunamadi ({probe.Failure}); '{mcpFile}' ignore durumu olculemedi.",
            null, ErrorParams.Of(("path", path), ("mcpFile", mcpFile), ("failure", probe.Failure)));
    }

    private enum IgnoreState { Ignored, NotIgnored, NoRepository }

    /// <summary>
    /// Klasor git deposu degilken verilen uyari metni (commit riski yok, on-kosul uygulanmadi).
    /// </summary>
    private static CredentialText NoRepository(string path, string mcpFile) =>
        CredentialText.Of("workfolder.step.prepare.unversioned",
            $"'{path}' ve ust dizinleri git deposu degil: '{mcpFile}' commit riski yok, ignore on-kosulu uygulanmadi. " +
            $"Klasor sonradan depo olursa on-kosul her Apply'da yeniden olculur.",
            ("path", path), ("mcpFile", mcpFile));

    // Claude Desktop hedef dizinini olusturur; olusturulamazsa hata doner.
    private void EnsureDesktopRoot()
    {
        try
        {
            Directory.CreateDirectory(_desktop.Root);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw DesktopRootUnwritable(_desktop.Root, ex);
        }
    }

    /// <summary>
    /// Claude Desktop hedef dizini olusturulamadiginda verilen hata.
    /// </summary>
    internal static ConductorException DesktopRootUnwritable(string root, Exception ex) =>
        ConductorException.Instrument("work.folder.desktop.root.unwritable",
            $"Claude Desktop hedefi '{root}' olusturulamadi ({ex.Message}).",
            ex, ErrorParams.Of(("root", root), ("error", ex.Message)));

    private static void RequireDirectory(string path)
    {
        if (!Directory.Exists(path))
            throw ConductorException.Rejected("work.folder.path.missing",
                $"'{path}' dizini yok.", null, ErrorParams.Of(("path", path)));
    }

    // Editorun MCP dosyasi; bilinmeyen editor reddedilir.
    private static string RequireMcpFile(string editor) =>
        McpFileOf(editor) ?? throw ConductorException.Rejected("work.folder.editor.invalid",
            $"editor '{editor}' icin MCP dosyasi bilinmiyor.");

    // Kucuk harfli, bosluksuz ve bos olmayan ad.
    private static string Slug(string? value, string code, string what)
    {
        var trimmed = (value ?? "").Trim();
        var slug = trimmed.ToLowerInvariant();
        if (slug.Length == 0 || slug.Any(char.IsWhiteSpace))
            throw ConductorException.Rejected(code, $"{what} '{value}' gecersiz (bos ya da bosluklu).");
        return slug;
    }
}
