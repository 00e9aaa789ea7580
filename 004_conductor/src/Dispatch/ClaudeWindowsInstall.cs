namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// Windows kurulum konumu: native install + sürüm kökü. Yollar kullanıcı
/// profili ve ApplicationData klasörlerinden çözülür.
/// </summary>
public sealed record ClaudeWindowsInstall(string StableExe, string VersionRoot)
{
    public static ClaudeWindowsInstall Default()
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        return new ClaudeWindowsInstall(
            Path.Combine(profile, ".local", "bin", "claude.exe"),
            Path.Combine(appData, "Claude", "claude-code"));
    }
}
