using Velopack.Locators;

namespace PriroTec.Conductor.Hosting;

/// <summary>
/// Kurulum düzeninin algılanması: Velopack ile kurulu mu, tanınmayan bir düzen mi, geliştirme mi.
/// </summary>
public static class ConductorInstallation
{
    /// <summary>Kurulu düzende uygulama dosyalarının durduğu dizinin adı.</summary>
    public const string ContentDirName = "current";

    public const string PackagesDirName = "packages";

    public const string ManifestFileName = "sq.version";

    public const string UpdaterFileName = "Update.exe";

    public static bool IsPackaged() => Detect().Packaged;

    /// <summary>
    /// Velopack konum bulucusuna ve uygulama dizinine bakarak kurulum düzenini algılar.
    /// </summary>
    public static ConductorInstallLayout Detect()
    {
        var locator = VelopackLocator.CreateDefaultForPlatform(logger: null);
        return Detect(AppContext.BaseDirectory, locator.CurrentlyInstalledVersion is null ? null : locator.RootAppDir);
    }

    /// <summary>Test edilebilir hal — yol ve konum bulucunun kökü dışarıdan verilir.</summary>
    public static ConductorInstallLayout Detect(string baseDirectory, string? locatorRoot)
    {
        if (locatorRoot is not null)
        {
            return new ConductorInstallLayout(InstallKind.Packaged, Path.GetFullPath(locatorRoot), true, "Velopack locator");
        }

        var trimmed = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory));
        var parent = Path.GetDirectoryName(trimmed);
        var isCurrentSlot = parent is not null && string.Equals(Path.GetFileName(trimmed), ContentDirName, StringComparison.OrdinalIgnoreCase);
        var root = isCurrentSlot ? parent! : trimmed;
        var updater = File.Exists(Path.Combine(root, UpdaterFileName));

        if (File.Exists(Path.Combine(trimmed, ManifestFileName)))
        {
            return new ConductorInstallLayout(InstallKind.Packaged, root, updater, $"{ManifestFileName} manifesti");
        }

        // `current` altında, güncelleyici ya da paket dizini var ama manifest yok: kurulum düzenine benziyor,
        // yine de tanınmıyor; geliştirme sayılmaz.
        if (isCurrentSlot && (updater || Directory.Exists(Path.Combine(root, PackagesDirName))))
        {
            return new ConductorInstallLayout(InstallKind.UnrecognizedLayout, root, updater, $"{ContentDirName} + {PackagesDirName} duzeni, {ManifestFileName} yok");
        }

        return ConductorInstallLayout.Development;
    }
}
