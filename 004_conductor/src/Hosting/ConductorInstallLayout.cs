namespace PriroTec.Conductor.Hosting;

/// <summary>Algilanan kurulum duzeni: tur, kok dizin, guncelleyici var mi ve karari veren kanit.</summary>
public sealed record ConductorInstallLayout(InstallKind Kind, string? Root, bool UpdaterPresent, string Evidence)
{
    public static readonly ConductorInstallLayout Development = new(InstallKind.Development, null, false, "gelistirme calistirmasi");

    public bool Packaged => Kind == InstallKind.Packaged;

    /// <summary>Guncelleme yapilamiyorsa nedeni; yapilabiliyorsa null.</summary>
    public string? UpdateUnavailableReason => Kind switch
    {
        InstallKind.Packaged when UpdaterPresent => null,
        InstallKind.Packaged => $"Kurulum kokunde Update.exe yok ({Root}): guncelleme kontrolu kapali.",
        InstallKind.UnrecognizedLayout => $"Kurulum dogrulanamadi ({Evidence}): guncelleme kontrolu kapali.",
        _ => "Paketli kurulum degil (dev calistirmasi): guncelleme kontrolu kapali.",
    };

    /// <summary>Yol kurulum kokunun kendisi ya da altinda mi.</summary>
    public bool Contains(string path)
    {
        if (Root is null) return false;
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Root));
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return full.Equals(root, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
