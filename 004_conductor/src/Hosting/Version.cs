namespace PriroTec.Conductor.Hosting;

/// <summary>
/// Conductor'un kurulu surumu ve bu bilginin nereden okundugu.
/// </summary>
public sealed record ConductorVersionReading(Version? Version, string Evidence);

public interface IConductorVersionReader
{
    /// <remarks>Surum okunamazsa Version null olur; Evidence nedenini anlatir.</remarks>
    ConductorVersionReading Read();
}

/// <summary>
/// Surumu Velopack kurulumundan okur. Kurulum bulunamazsa surum bilinmiyor olarak doner.
/// </summary>
public sealed class VelopackConductorVersionReader : IConductorVersionReader
{
    public ConductorVersionReading Read()
    {
        var version = Velopack.Locators.VelopackLocator
            .CreateDefaultForPlatform(logger: null).CurrentlyInstalledVersion;

        if (version is not null)
            return new(new(version.Major, version.Minor, version.Patch), $"Velopack kurulumu: {version}");

        return new(null, "Velopack kurulumu gorulmedi ("
            + ConductorInstallation.Detect().Evidence
            + "); repodan ya da kurulum kaydi okunamayan dizinden kosan surecin surumu bilinmiyor");
    }
}
