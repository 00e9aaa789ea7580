/*
 * Writes a .wslconfig into the temp dir, or leaves it absent, and checks the networking mode read
 * from it. Only an uncommented networkingMode under [wsl2] counts, and the value is compared
 * lowercased.
 */
using PriroTec.Conductor.Readiness;

namespace PriroTec.Conductor.Tests.Readiness;

public sealed class WslNetworkingTests : TempDirTest
{
    /// <summary>
    /// In the third row, the key under [experimental] and the commented key under [wsl2] are both
    /// ignored, so the mode stays nat.
    /// </summary>
    [Theory]
    [InlineData(null, "nat")]
    [InlineData("[wsl2]\nnetworkingMode = Mirrored\n", "mirrored")]
    [InlineData("[experimental]\nnetworkingMode=mirrored\n[wsl2]\n# networkingMode=mirrored\nmemory=8GB\n", "nat")]
    public void WslConfig_OnlyTheWsl2KeyCountsAndAbsenceIsNat(string? content, string mode)
    {
        var path = Path.Combine(dir, ".wslconfig");
        if (content is not null) File.WriteAllText(path, content);
        var reading = new WslConfigNetworkingReader(path).Read();
        Assert.Equal(mode, reading.Mode);
        Assert.True(reading.Measured);
        Assert.Equal(mode == "mirrored", reading.IsMirrored);
    }
}
