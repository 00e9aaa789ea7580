/*
 * Builds a sandbox guide from a verified runtime kit, renders it for a role, writes it under a
 * working root and asks git to ignore the output folder. Read collects the kit's reference JSON
 * files and usage text into a SandboxGuide. It turns verification, disk and parse problems into
 * warnings instead of throwing. WriteLocalAsync calls Read first, refuses to write through linked
 * folders, mirrors the references to disk and deletes stale copies. Only after a successful write
 * does it run EnsureIgnoredAsync, whose warning joins the returned list.
 */
using System.Text.Json;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Sandbox;

/// <summary>Sandbox referans kilavuzunu toplar ve calisma dizinine yazar.</summary>
public sealed class SandboxGuideService
{
    private readonly AgentRuntimeKitService _kit;
    private readonly IOptions<ConductorOptions> _options;
    private const string UsageFile = "USAGE.md";
    /// <summary>
    /// The same exclude helper serves both probes and the add in EnsureIgnoredAsync.
    /// </summary>
    private readonly GitLocalExclude _git;

    public SandboxGuideService(
        AgentRuntimeKitService kit,
        IProcessRunner processRunner,
        IOptions<ConductorOptions> options)
    {
        _kit = kit;
        _options = options;
        _git = new GitLocalExclude(processRunner, "sandbox.guide");
    }

    /// <summary>
    /// Kit'teki referans dosyalarini (reference/*.json) ve calisma kilavuzunu okur.
    /// Kit dogrulanamazsa, okunamazsa ya da referanslar parse edilemezse sorunlar
    /// uyari olarak kilavuzla birlikte doner.
    /// </summary>
    public SandboxGuide Read()
    {
        // When verification fails, no kit file is read: the guide has a null version, no
        // references and no usage text.
        var files = _kit.VerifyFiles();
        if (!files.Verified)
        {
            return Unreferenced(
                version: null,
                problem: SandboxGuideWarning.Of(
                    new CodedError(files.Code, files.Params ?? ErrorParams.Of(Array.Empty<(string, object?)>())),
                    ConductorMessages.Text("sandbox.guide.reference.kit.unverified",
                        ("code", files.Code), ("detail", UnverifiedDetail(files)))));
        }

        var kitDir = files.KitDir;
        var manifest = files.Kit;

        var refs = new List<SandboxGuideReference>();
        var problems = new List<SandboxGuideWarning>();
        string? usage = null;
        try
        {
        // Only direct children of reference/ ending in .json are read. The ordinal sort keeps
        // reference order stable whatever the manifest order. An unparsable file only adds a
        // ReferenceInvalid warning, and the loop goes on.
        foreach (var file in manifest.Files.Where(IsReference).OrderBy(f => f.Path, StringComparer.Ordinal))
        {
            var json = File.ReadAllText(KitPath(kitDir, file.Path));
            var reference = ParseReference(file.Path, json);
            if (reference is not null) refs.Add(reference);
            else problems.Add(SandboxGuideWarnings.ReferenceInvalid(file.Path));
        }

        // The usage text is read only when the manifest lists exactly USAGE.md. Otherwise it stays
        // null, and WriteLocalAsync then deletes any earlier runtime-USAGE.md.
        if (manifest.Files.Any(f => f.Path == UsageFile))
            usage = File.ReadAllText(KitPath(kitDir, UsageFile));
        }
        // Diskteki kit okunamazsa throw edilmez; sorun uyari olarak doner.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A single I/O failure discards every reference already collected and returns just
            // this one warning.
            return Unreferenced(
                manifest.PinnedRef,
                SandboxGuideWarning.Of(
                    "sandbox.kit.disk.unavailable",
                    ConductorMessages.Text("sandbox.guide.reference.unreadable",
                        ("code", "sandbox.kit.disk.unavailable"), ("kitDir", kitDir), ("error", ex.Message)),
                    new (string, object?)[] { ("kitDir", kitDir), ("error", ex.Message) }));
        }

        // ReferenceNone goes first so it leads ReferenceNote. For example, two invalid files give
        // three warnings, joined with "; ".
        if (refs.Count == 0) problems.Insert(0, SandboxGuideWarnings.ReferenceNone(manifest.PinnedRef));

        return new SandboxGuide(
            Version: manifest.PinnedRef,
            ReferenceNote: problems.Count == 0 ? null : string.Join("; ", problems.Select(p => p.Text)),
            References: refs,
            RuntimeUsage: usage)
        {
            ReferenceProblems = problems,
        };
    }

    /// <summary>
    /// The single problem's text doubles as the ReferenceNote.
    /// </summary>
    private static SandboxGuide Unreferenced(string? version, SandboxGuideWarning problem) =>
        new(version, problem.Text, Array.Empty<SandboxGuideReference>(), null)
        {
            ReferenceProblems = new[] { problem },
        };

    private static string UnverifiedDetail(AgentRuntimeKitVerification files)
    {
        // Kit kurulu degilse ve manifest bilgisi varsa kilavuza ozel mesaj kullanilir.
        if (files.Code == "sandbox.kit.absent" && files.Params?.GetValueOrDefault("manifest") is { } p)
            return ConductorMessages.Text("sandbox.kit.absent#guide", ("manifest", p));
        return files.Detail;
    }

    /// <summary>Kilavuz metnini verilen rol icin olusturur.</summary>
    public string Compose(SandboxGuide guide, string role)
    {
        // A negative configured wait is clamped, so -5 becomes 0.
        var waitSeconds = Math.Max(0, _options.Value.Sandbox.ToolWaitSeconds);
        return SandboxGuideText.Compose(guide, role, waitSeconds);
    }

    /// <summary>Kilavuzu calisma dizinindeki .agent-runtime-jobs/_guide altina yazar ve
    /// klasoru repo-disindaki info/exclude ile git'ten gizlemeye calisir.</summary>
    public async Task<SandboxGuideWrite> WriteLocalAsync(string root, string role, CancellationToken ct)
    {
        var guide = Read();
        // Each problem is copied with its text wrapped in the missing-reference message. Its other
        // record fields stay unchanged.
        var warnings = guide.ReferenceProblems.Select(p => p with
        {
            Text = ConductorMessages.Text("sandbox.guide.warning#reference.missing",
                ("note", p.Text)),
        }).ToList();

        var jobsDir = Path.Combine(root, ".agent-runtime-jobs");
        var guideDir = Path.Combine(jobsDir, "_guide");
        var referenceDir = Path.Combine(guideDir, "reference");
        try
        {
            // Folders are checked parent first, and the first linked one is reported. Nothing is
            // created or written in that case.
            if (new[] { jobsDir, guideDir, referenceDir }.FirstOrDefault(IsLink) is { } link)
            {
                warnings.Insert(0, SandboxGuideWarnings.Link(link));
                return new SandboxGuideWrite(false, ".agent-runtime-jobs/_guide/README.md", guide.Version, warnings);
            }

            // This creates all three nested folders in one call.
            Directory.CreateDirectory(referenceDir);
            // Matching ignores case, so a disk file named Tools.json is kept when tools.json is
            // expected.
            var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var reference in guide.References)
            {
                // Server names come from SafeName or the kit file name, so they hold no path
                // separators. References sharing a server name overwrite each other, and the later
                // path in sort order wins.
                var name = reference.Server + ".json";
                expected.Add(name);
                AtomicFile.WriteAllText(Path.Combine(referenceDir, name), reference.Json);
            }

            // Stale kopyalar: kit'ten cikmis/isimleri degismis referanslarin eski dosyalari.
            foreach (var file in Directory.EnumerateFiles(referenceDir, "*.json").Where(f => !expected.Contains(Path.GetFileName(f))))
                File.Delete(file);

            var usagePath = Path.Combine(guideDir, "runtime-USAGE.md");
            if (guide.RuntimeUsage is { } body)
            {
                AtomicFile.WriteAllText(usagePath, body);
            }
            else if (File.Exists(usagePath))
            {
                File.Delete(usagePath);
            }

            // README.md is written last, after the references and usage file it describes.
            AtomicFile.WriteAllText(Path.Combine(guideDir, "README.md"), Compose(guide, role));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed write returns early, so the git ignore step is skipped.
            warnings.Insert(0, SandboxGuideWarnings.WriteFailed(guideDir, ex.Message));
            return new SandboxGuideWrite(false, ".agent-runtime-jobs/_guide/README.md", guide.Version, warnings);
        }

        // Any ignore warning is appended after the reference warnings.
        if (await EnsureIgnoredAsync(root, ct) is { } ignoreWarning) warnings.Add(ignoreWarning);

        return new SandboxGuideWrite(true, ".agent-runtime-jobs/_guide/README.md", guide.Version, warnings);
    }

    /// <summary>
    /// Kilavuz klasorunun git tarafindan yok sayilmasini saglar; gerekirse repo-disi <c>info/exclude</c>'a
    /// pattern ekler. Olculemeyen ya da etkisiz kalan durumlar bir <see cref="SandboxGuideWarning"/> olarak doner.
    /// </summary>
    private async Task<SandboxGuideWarning?> EnsureIgnoredAsync(string root, CancellationToken ct)
    {
        try
        {
            // Zaten yok sayiliyorsa bir sey yapilmaz.
            var probe = await _git.ProbeAsync(root, ".agent-runtime-jobs/_guide/README.md", ct);
            // Ignored has three states: true means already ignored, false means not ignored, and
            // null means the check could not be made.
            if (probe.Ignored == true)
                return null;

            // Olculemediyse: repo disinda sorun yok, aksi halde uyari.
            if (probe.Ignored is null)
                return GitLocalExclude.IsOutsideAnyRepository(root) ? null : SandboxGuideWarnings.IgnoreUnmeasured(probe.Failure);

            // The pattern covers the whole .agent-runtime-jobs/ folder, not just _guide.
            var (excludePath, pattern, _) = await _git.AddAsync(root, ".agent-runtime-jobs/",
                "conductor sandbox: is klasorleri ve kilavuz kopyasi (commit'e girmez)", ct);

            // A second probe checks that the added pattern actually took effect.
            return (await _git.ProbeAsync(root, ".agent-runtime-jobs/_guide/README.md", ct)).Ignored == true ? null :
                SandboxGuideWarnings.IgnoreNotEffective(pattern, excludePath);
        }
        catch (ConductorException ex)
        {
            // Only ConductorException becomes a warning; any other exception propagates to the
            // caller.
            var error = CodedError.From(ex);
            return SandboxGuideWarning.Of(
                error,
                ConductorMessages.Text("sandbox.guide.warning#ignore.failed",
                    ("jobsDir", ".agent-runtime-jobs"), ("code", ex.Code), ("error", ex.Message)));
        }
    }

    /// <summary>
    /// Exactly one slash excludes nested files such as reference/sub/a.json. The extension check
    /// ignores case, so reference/a.JSON is accepted.
    /// </summary>
    private static bool IsReference(AgentRuntimeKitFile file) =>
        file.Path.StartsWith("reference/", StringComparison.Ordinal)
        && file.Path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
        && file.Path.Count(c => c == '/') == 1;

    /// <summary>
    /// Manifest paths use '/', which is converted to the platform separator before joining.
    /// </summary>
    private static string KitPath(string kitDir, string relative) =>
        Path.Combine(kitDir, relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Returns null when the root is not an object, tools is missing or not an array, or the JSON
    /// is invalid. The raw text is kept unchanged for writing.
    /// </summary>
    internal static SandboxGuideReference? ParseReference(string path, string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("tools", out var tools) || tools.ValueKind != JsonValueKind.Array)
                return null;

            var name = System.IO.Path.GetFileNameWithoutExtension(path);
            // A declared server such as "../x" fails SafeName, so the file name (for example
            // "files" from reference/files.json) is used instead.
            string server = root.TryGetProperty("server", out var declared) && declared.ValueKind == JsonValueKind.String
                ? SafeName(declared.GetString()) ?? name
                : name;
            string? import = root.TryGetProperty("import", out var importValue) && importValue.ValueKind == JsonValueKind.String
                ? importValue.GetString()
                : null;

            // Tool entries without a string name are skipped rather than failing the whole
            // reference.
            var toolNames = tools.EnumerateArray()
                .Select(t => t.ValueKind == JsonValueKind.Object && t.TryGetProperty("name", out var toolName) && toolName.ValueKind == JsonValueKind.String
                    ? toolName.GetString()
                    : null)
                .OfType<string>()
                .ToList();

            return new SandboxGuideReference(server, import, toolNames, json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Dosya adi olarak guvenli olmayan isimler null doner (cagiran dosya adina duser).</summary>
    private static string? SafeName(string? name)
    {
        // "my-server_1.2" passes, while "", "..", "a/b" and names with spaces are rejected.
        if (string.IsNullOrEmpty(name) || name == "." || name == ".." || !name.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_'))
            return null;
        return name;
    }

    // Symlink/junction: System.IO.File API'leri hedefe yonlenir; klasorun kendisi
    // baglanti noktasi ise yazilar calisma dizini disina giderdi.
    private static bool IsLink(string path)
    {
        // A missing folder is not a link, so a first run with no folders yet proceeds.
        var info = new DirectoryInfo(path);
        return info.Exists && (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint));
    }
}

public sealed record SandboxCaller(SandboxCallerKind Kind, string Project, string Address, string? KeyId);

public sealed record SandboxJobRequest(SandboxCaller Caller, string Token, string SourceDirectory);
