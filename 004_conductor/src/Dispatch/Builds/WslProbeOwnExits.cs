namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>WSL yoklama betiginin kendi cikis kodlari (3 dotnet yok, 4 agac gorunmuyor, 5 git cozemedi);
/// digerleri wsl.exe'nin kendisinden gelir.</summary>
public static class WslProbeOwnExits
{
    public static bool Contains(int exitCode) => exitCode is 3 or 4 or BuildWslHost.TreeUnresolvedExit;
}
