namespace PriroTec.Conductor.Status;

/// <summary>
/// Stable keys of the settings-menu status groups (<c>documents/conductor-status.md</c>
/// §Grup-ve-Etiket-Katalogu), in their fixed display order. The keys are catalog identity — fixtures
/// and tests select categories by them — never translated text.
/// </summary>
public static class StatusGroups
{
    public const string VersionSync = "surum-esitleme";
    public const string Gateway = "gateway";
    public const string WindowsToolchain = "arac-zinciri-windows";
    public const string Wsl = "wsl";
    public const string AgentRuntime = "ajan-calisma-zamani";
    public const string Sandbox = "sandbox";
    public const string LocalModel = "yerel-model";

    /// <summary>Fixed display order of the seven groups.</summary>
    public static readonly IReadOnlyList<string> Order =
    [
        VersionSync,
        Gateway,
        WindowsToolchain,
        Wsl,
        AgentRuntime,
        Sandbox,
        LocalModel,
    ];
}
