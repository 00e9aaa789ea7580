namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// Repo kökü çözümü ve varsayılan çıktı yolları: kök, trap-catalog.json
/// işaretçisinin bulunduğu dizindir.
/// </summary>
public static class ProbePaths
{
    private const string MarkerRelativePath = "client/conductor/probe-suite/trap-catalog.json";

    /// <summary>Önce uygulama taban dizininden, sonra çalışma dizininden yukarı doğru arar.</summary>
    /// <returns>Bulunamazsa null.</returns>
    public static string? FindRepoRoot()
    {
        foreach (var start in (string[])[AppContext.BaseDirectory, Directory.GetCurrentDirectory()])
        {
            for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, MarkerRelativePath.Replace('/', Path.DirectorySeparatorChar))))
                {
                    return dir.FullName;
                }
            }
        }
        return null;
    }

    /// <summary>Çalıştırma çıktısı: repo kökü/client/conductor/probe-suite/cli-out.</summary>
    public static string DefaultCliOutDir() => Under("cli-out");

    /// <summary>Türetim çıktısı: repo kökü/client/conductor/probe-suite/derive-out.</summary>
    public static string DefaultDeriveOutDir() => Under("derive-out");

    /// <summary>d-code çıktısı: repo kökü/client/conductor/probe-suite/ccode-out.</summary>
    public static string DefaultCCodeOutDir(string repoRoot) => Under(repoRoot, "ccode-out");

    private static string Under(string leaf) => Under(
        FindRepoRoot()
        ?? throw new ProbeInputException(
            $"repo koku bulunamadi ({MarkerRelativePath} yok) -- varsayilan '{leaf}' yolu cozulemez. "
            + "--out ile acik yol verin; sessizce baska bir dizine yazmak debt D12'nin belirtisidir."),
        leaf);

    private static string Under(string root, string leaf) => Path.Combine(
        root,
        "client",
        "conductor",
        "probe-suite",
        leaf);
}
