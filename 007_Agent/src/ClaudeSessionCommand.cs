namespace PriroTec.AgentCli;

/// <summary>
/// claude arka plan oturum fiillerinin argv'i: baslat (<c>--bg</c>), liste (<c>agents --json</c>),
/// kayit (<c>logs</c>), durdur (<c>stop</c>), surdur (<c>--resume</c>) ve <c>auth status --json</c>.
/// WSL hedefinde komut <c>bash -lc</c> betigi olarak kopruden gecer.
/// </summary>
public static class ClaudeSessionCommand
{
    public static LaunchCommand BuildLaunch(
        LaunchTarget target, string? bridgeCommand, string? claudePath,
        string sessionName, string body, string worktreePath, string? settingsPath, string? permissionMode,
        IReadOnlyList<string>? allowedTools, IReadOnlyList<string>? disallowedTools,
        string? model = null, string? effort = null)
    {
        List<string> args = ["--bg", "-n", sessionName];
        Add(args, "--settings", SettingsPath(target, settingsPath));
        Add(args, "--permission-mode", permissionMode);
        if (allowedTools is { Count: > 0 }) args.AddRange(["--allowedTools", string.Join(",", allowedTools)]);
        if (disallowedTools is { Count: > 0 }) args.AddRange(["--disallowedTools", string.Join(",", disallowedTools)]);
        Add(args, "--model", model);
        Add(args, "--effort", effort);
        args.AddRange(["--", body]);
        return Compose(target, bridgeCommand, claudePath, args, worktreePath);
    }

    public static LaunchCommand BuildRoster(LaunchTarget target, string? bridgeCommand, string? claudePath, bool includeCompleted) =>
        Compose(target, bridgeCommand, claudePath, includeCompleted ? ["agents", "--json", "--all"] : ["agents", "--json"]);

    public static LaunchCommand BuildLogs(LaunchTarget target, string? bridgeCommand, string? claudePath, string turnId) =>
        Compose(target, bridgeCommand, claudePath, ["logs", turnId]);

    public static LaunchCommand BuildStop(LaunchTarget target, string? bridgeCommand, string? claudePath, string turnId) =>
        Compose(target, bridgeCommand, claudePath, ["stop", turnId]);

    // Yalniz tam oturum kimligi ve mesaj: baska bir bayrak ya da kisa kimlik claude'a oturumun kopyasini actirir.
    public static LaunchCommand BuildResume(
        LaunchTarget target, string? bridgeCommand, string? claudePath,
        string sessionId, string workingDir, string message) =>
        Compose(target, bridgeCommand, claudePath, ["--bg", "--resume", sessionId, "--", message], workingDir);

    public static LaunchCommand BuildAuthStatus(LaunchTarget target, string? bridgeCommand, string? claudePath) =>
        Compose(target, bridgeCommand, claudePath, ["auth", "status", "--json"]);

    /// <summary>
    /// Windows: claude dogrudan (dizini cagiran verir). WSL: <c>cd DIR &amp;&amp; exec claude ...</c>
    /// betigi, her arguman kabuk tirnagiyla.
    /// </summary>
    internal static LaunchCommand Compose(
        LaunchTarget target, string? bridgeCommand, string? claudePath, IReadOnlyList<string> args, string? workDir = null)
    {
        var claude = string.IsNullOrWhiteSpace(claudePath) ? "claude" : claudePath;
        if (target == LaunchTarget.Windows) return new LaunchCommand(claude, args);

        var cd = string.IsNullOrWhiteSpace(workDir) ? "" : $"cd {WslBridge.ShellQuote(WslBridge.ToWslPath(workDir))} && ";
        var script = cd + "exec " + string.Join(" ", new[] { claude }.Concat(args).Select(WslBridge.ShellQuote));
        return new LaunchCommand(string.IsNullOrWhiteSpace(bridgeCommand) ? ClaudeCliLauncher.DefaultBridge : bridgeCommand,
            WslBridge.BashLc(script));
    }

    // WSL'de ayar dosyasi yolu da karsi tarafin yoludur.
    private static string? SettingsPath(LaunchTarget target, string? path) =>
        target == LaunchTarget.Wsl && !string.IsNullOrWhiteSpace(path) ? WslBridge.ToWslPath(path) : path;

    private static void Add(List<string> args, string flag, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) args.AddRange([flag, value]);
    }
}
