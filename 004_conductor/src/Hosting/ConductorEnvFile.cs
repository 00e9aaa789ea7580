using DotNetEnv;

namespace PriroTec.Conductor.Hosting;

/// <summary>
/// Env dosyasını nereden, nasıl, hangi önceliğe göre okuyacağı.
///
/// Dosya veri kökünde (<c>&lt;veri kökü&gt;\.env</c>) durur. Yayın kurulumunda çalışma dizini <c>current\</c>dır ve
/// güncellemede silinir; bu yüzden yazılabilir yer çalışma dizini değil, veri köküdür.
/// Eski yerlerdeki dosya, veri kökünde dosya yoksa oraya kopyalanır.
/// </summary>
public static class ConductorEnvFile
{
    public const string FileName = ".env";

    // .env veri kökünün içinde durduğu için veri kökünü belirleyemez; dosyada bulunursa uygulanmaz.
    // Ortam değişkeni ve komut satırı çalışır.
    private const string DataDirKey = "Conductor__DataDir";

    /// <summary>
    /// Geriye dönük okunacak eski env dosyası dizinleri. Kurulu kurulumda yalnız uygulama dizini;
    /// geliştirmede içerik kökü ve uygulama dizini.
    /// </summary>
    public static IReadOnlyList<string> LegacyDirectories(
        bool packaged,
        string contentRootPath,
        string baseDirectory) =>
        packaged ? [baseDirectory] : [contentRootPath, baseDirectory];

    /// <summary>Veri kökündeki (<c>&lt;veri kökü&gt;\.env</c>) tam yol.</summary>
    public static string PathIn(string dataRoot) => Path.GetFullPath(Path.Combine(dataRoot, FileName));

    /// <summary>
    /// Veri kökündeki env dosyasını okur ve değerlerini var olanları ezerek <b>ortama</b> işler;
    /// ezilen her anahtarın önceki değeri sonuçta tutulur.
    ///
    /// Veri kökünde dosya yoksa <paramref name="legacyDirectories"/> içindeki ilk var olan dosya oraya kopyalanır.
    /// Veri kökündeki dosyayla aynı yolu gösteren eski konumlar atlanır; kopyalanmayan eski dosyalar
    /// <see cref="EnvFileResult.ShadowedLegacyPaths"/> içinde bildirilir.
    /// </summary>
    public static EnvFileResult Load(string dataRoot, IReadOnlyList<string> legacyDirectories)
    {
        var path = PathIn(dataRoot);
        var content = legacyDirectories
            .Select(d => Path.GetFullPath(Path.Combine(d, FileName)))
            .Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(File.Exists)
            .ToList();

        string? copiedFrom = null;
        if (!File.Exists(path) && content.Count > 0)
        {
            copiedFrom = content[0];
            File.Copy(copiedFrom, path);
        }

        var ignored = content.Where(p => p != copiedFrom).ToList();
        if (!File.Exists(path))
        {
            return new EnvFileResult(path, false, copiedFrom, ignored, false, []);
        }

        var applied = false;
        var previous = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Aynı anahtar iki kez gelirse TryAdd ilkini tutar; böylece dosyadan önceki GERÇEK değer geri yüklenir.
        foreach (var (key, value) in Env.NoEnvVars().Load(path))
        {
            if (string.Equals(key, DataDirKey, StringComparison.OrdinalIgnoreCase))
            {
                applied = true;
                continue;
            }

            previous.TryAdd(key, Environment.GetEnvironmentVariable(key));
            Environment.SetEnvironmentVariable(key, value);
        }

        return new EnvFileResult(
            path, true, copiedFrom, ignored, applied,
            [.. previous.Select(p => new EnvFileEntry(p.Key, p.Value))]);
    }
}

/// <summary>
/// Env dosyasının sürece işlediği bir anahtar ve ondan ÖNCEKİ ortam değeri; geri almak için
/// <see cref="EnvFileResult.WithdrawFromProcess"/> kullanılır.
/// </summary>
public readonly record struct EnvFileEntry(string Key, string? Previous);

/// <summary><see cref="ConductorEnvFile.Load"/>'ın sonucu; sürece işlenen değerlerin önceki halleri
/// <see cref="Applied"/> içindedir (bkz. <see cref="EnvFileEntry"/>).</summary>
public sealed record EnvFileResult(
    string Path,
    bool Loaded,
    string? CopiedFrom,
    IReadOnlyList<string> ShadowedLegacyPaths,
    bool DataDirKeyIgnored,
    IReadOnlyList<EnvFileEntry> Applied)
{
    /// <summary>Env dosyasının ortama işlediği değerleri önceki hallerine geri yükler.</summary>
    public void WithdrawFromProcess()
    {
        foreach (var (key, previous) in Applied)
        {
            Environment.SetEnvironmentVariable(key, previous);
        }
    }

    /// <summary>Operatöre gösterilecek uyarılar.</summary>
    public IReadOnlyList<string> Warnings()
    {
        var list = new List<string>();
        foreach (var legacy in ShadowedLegacyPaths)
        {
            list.Add(
                $".env iki yerde var: {Path} okundu, {legacy} OKUNMADI. Eski dosyayi silin; " +
                $"ayar degisikligini veri dizinindekine yapin.");
        }

        if (DataDirKeyIgnored)
        {
            list.Add(
                $"{Path} Conductor__DataDir tasiyor ve UYGULANMADI: .env veri dizininin icinde durdugu icin " +
                $"veri dizinini belirleyemez. Degeri ortam degiskeni ya da komut satiri ile verin.");
        }

        return list;
    }
}
