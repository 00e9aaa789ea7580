/*
 * Finds the claude.exe to launch on Windows and reports where it came from, or returns a failure
 * carrying both a localized message and a coded error. Resolve tries a non-blank configured path
 * first, then the install's stable exe, then scans the version root for the highest directory name
 * that parses as System.Version. Inside that version directory, PickInVersion chooses among
 * subdirectories holding claude.exe, and VersionOf recovers a version from a configured path's
 * parent directory. Each step returns at once, so later sources are only consulted when earlier
 * ones are absent.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// Windows claude çözümü.
///
/// Version dizini System.Version ile sıralanır; parse etmeyen ad listede
/// yer almaz, yani resolver onu elemeyi bilir.
///
/// Sürüm içi <c>.verified</c> marker'ı doğrulanmış kurulumu öne alır.
/// </summary>
public static class ClaudeWindowsPathResolver
{
    public const string ExeName = "claude.exe";
    /// <summary>
    /// File name looked for beside a candidate exe inside a subdirectory of the chosen version
    /// directory; its presence makes that candidate win.
    /// </summary>
    public const string VerifiedMarker = ".verified";

    /// <summary>Listede anılan kalem.</summary>
    public static string RowName => ConductorMessages.Text("dispatch.claude.windows.row");

    /// <summary>
    /// Aday sırası: configuredPath → kararlı path → version kökünde sürüm tarama.
    /// Origin yalnızca çözülen kaynağı söyler; diğerleri teşhis.
    /// </summary>
    public static ClaudePathResolution Resolve(
        ClaudeWindowsInstall install,
        string? configuredPath = null)
    {
        // A whitespace-only setting counts as unset and falls through to the stable path; a set
        // but missing path fails outright instead of falling back.
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            if (!File.Exists(configuredPath))
            {
                string text = ConductorMessages.Text("dispatch.claude.windows.configured.missing", ("row", RowName), ("path", configuredPath));
                return ClaudePathResolution.Failed(
                    text,
                    CodedError.Of(
                        ClaudeExeFailureCodes.ConfiguredMissing,
                        ("path", configuredPath)));
            }

            return new ClaudePathResolution(
                configuredPath,
                VersionOf(configuredPath),
                null,
                RowName,
                ClaudeExeSources.MachineSetting);
        }

        if (File.Exists(install.StableExe))
        {
            // No version is reported here because the stable path is not read from a version
            // directory.
            return new ClaudePathResolution(
                install.StableExe,
                null,
                null,
                ConductorMessages.Text("dispatch.claude.windows.origin#stable"),
                ClaudeExeSources.StablePath);
        }

        string root = install.VersionRoot;
        // Built only once the stable exe is known to be missing, and reused in all three later
        // failure messages.
        string stable = ConductorMessages.Text("dispatch.claude.windows.stable.missing", ("path", install.StableExe));

        if (!Directory.Exists(root))
        {
            string text = ConductorMessages.Text("dispatch.claude.windows.root.missing", ("root", root), ("stable", stable));
            return ClaudePathResolution.Failed(
                text,
                CodedError.Of(
                    ClaudeExeFailureCodes.RootMissing,
                    ("root", root),
                    ("stable", install.StableExe)));
        }

        // Names that Version.TryParse rejects, such as "latest" or a bare "2", are skipped.
        // Ordering is numeric, so "1.0.10" beats "1.0.9", which string order would not.
        string? dir = Directory.EnumerateDirectories(root)
            .Select(static dir => (dir, ok: Version.TryParse(Path.GetFileName(dir), out Version? version), version))
            .Where(static x => x.ok)
            .OrderByDescending(static x => x.version!)
            .Select(static x => x.dir)
            .FirstOrDefault();

        if (dir is null)
        {
            string text = ConductorMessages.Text("dispatch.claude.windows.version.none", ("root", root), ("stable", stable));
            return ClaudePathResolution.Failed(
                text,
                CodedError.Of(
                    ClaudeExeFailureCodes.VersionNone,
                    ("root", root),
                    ("stable", install.StableExe)));
        }

        // The reported version is the directory name as written, e.g. "1.0.10".
        string version = Path.GetFileName(dir);
        string? native = PickInVersion(dir);
        if (native is null)
        {
            string text = ConductorMessages.Text(
                "dispatch.claude.windows.exe.missing",
                ("exe", ExeName),
                ("dir", dir),
                ("stable", stable));
            return ClaudePathResolution.Failed(
                text,
                CodedError.Of(
                    ClaudeExeFailureCodes.ExeMissing,
                    ("dir", dir),
                    ("stable", install.StableExe)));
        }

        return new ClaudePathResolution(
            native,
            version,
            null,
            ConductorMessages.Text("dispatch.claude.windows.origin#scan", ("version", version)),
            ClaudeExeSources.VersionScan);
    }

    /// <summary>
    /// Version dizinindeki claude.exe'leri sırala: önce <c>.verified</c> marker'lı
    /// (en yeni yazılan), yoksa sürüm dizininin kendi claude.exe'si, o da yoksa
    /// en yeni lastWrite; eşitlikte dizin adı. Toplam sıra — karar dizin okuma
    /// sırasına bağlı kalmaz.
    /// </summary>
    private static string? PickInVersion(string versionDir)
    {
        // Only subdirectories that contain claude.exe become candidates. They are ordered newest
        // write time first, with ordinal directory name breaking ties, so every later
        // FirstOrDefault is deterministic.
        List<(string Exe, bool Verified, DateTime Written, string Dir)> candidates =
            [.. Directory.EnumerateDirectories(versionDir)
                .Select(dir => (Dir: dir, Exe: Path.Combine(dir, ExeName)))
                .Where(static x => File.Exists(x.Exe))
                .Select(static x => (
                    x.Exe,
                    Verified: File.Exists(Path.Combine(x.Dir, VerifiedMarker)),
                    Written: File.GetLastWriteTimeUtc(x.Exe),
                    DirName: Path.GetFileName(x.Dir)))
                .OrderByDescending(static x => x.Written)
                .ThenBy(static x => x.DirName, StringComparer.Ordinal)];

        // A verified subdirectory outranks even the version directory's own claude.exe.
        string? verified = candidates.FirstOrDefault(static x => x.Verified).Exe;
        if (verified is not null)
        {
            return verified;
        }

        string stable = Path.Combine(versionDir, ExeName);
        // With no candidates, FirstOrDefault yields the default tuple, whose null Exe makes
        // Resolve report ExeMissing.
        return File.Exists(stable) ? stable : candidates.FirstOrDefault().Exe;
    }

    /// <summary>Exe'nin bulunduğu dizin adı bir sürümse onu döndürür, değilse null.</summary>
    private static string? VersionOf(string exePath)
    {
        // For a path such as C:\x\1.2.3\claude.exe this yields "1.2.3". A path with no parent
        // directory becomes an empty name, which fails to parse and gives null.
        string dirName = Path.GetFileName(Path.GetDirectoryName(exePath) ?? string.Empty);
        return Version.TryParse(dirName, out _) ? dirName : null;
    }
}
