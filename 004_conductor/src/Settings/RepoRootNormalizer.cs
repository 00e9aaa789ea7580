using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using PriroTec.Conductor.Dispatch.Process;

using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Settings;

/// <summary>Normalize edilmis bir depo yolu bulgusu; git'in okuyamadigi ya da dizin olmayan bir yol <see cref="Root"/> = null ister.</summary>
public sealed record RepoRootReading(string? Root, string? Failure)
{
    /// <summary>Yol bir git deposuna cozuldu mu.</summary>
    public bool Ok => Root is not null;
}

/// <summary>
/// Bir yolu normalize edip bir git deposu olduguna dogrulayan surum.
/// </summary>
public sealed class RepoRootNormalizer
{
    private readonly IProcessRunner processRunner;

    public RepoRootNormalizer(IProcessRunner processRunner)
    {
        this.processRunner = processRunner;
    }

    /// <summary><paramref name="path"/> bir git deposunun icindeyse o deponun koku; degilse/okunamadiysa nedeni ile <see cref="RepoRootReading.Root"/> = null.</summary>
    public async Task<RepoRootReading> NormalizeAsync(string path, CancellationToken ct)
    {
        var raw = (path ?? string.Empty).Trim();
        if (raw.Length == 0)
        {
            return new RepoRootReading(null, "yol bos");
        }

        string full;
        try
        {
            full = Path.GetFullPath(raw);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return new RepoRootReading(null, "yol cozulemedi: " + ex.Message);
        }

        if (!Directory.Exists(full))
        {
            return new RepoRootReading(null, "'" + full + "' dizini yok");
        }

        var r = await processRunner.RunAsync("git", ["rev-parse", "--show-toplevel"], full, cancellationToken: ct);
        var top = r.Stdout.Trim();
        if (!r.Success || top.Length == 0)
        {
            return new RepoRootReading(null, $"'{full}' bir git deposu degil ya da okunamadi (exit {r.ExitCode}): {r.Stderr.Trim()}");
        }

        return new RepoRootReading(Normalize(top), null);
    }

    /// <summary>Yolu <c>GetFullPath</c> ile tam yola cevirir ve sondaki dizin ayracini atar; yollar tutarli karsilastirilsin diye.</summary>
    public static string Normalize(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
}
