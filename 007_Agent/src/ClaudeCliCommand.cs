namespace PriroTec.AgentCli;

/// <summary>
/// Print kipinde (<c>claude -p --output-format stream-json --verbose</c>) tek kosumun argv'ini kurar.
/// Arac yuzeyi hem sunulan (<c>--tools</c>) hem izinli (<c>--allowedTools</c>) listedir.
/// </summary>
public static class ClaudeCliCommand
{
    public static ClaudePrintCommand BuildPrint(
        ClaudeCliLauncher launcher,
        string prompt,
        string? model,
        IReadOnlyList<string> toolSurface,
        string workDir,
        bool bare = false,
        long? ambientContextWindow = null,
        IReadOnlyDictionary<string, string>? childEnvironment = null)
    {
        List<string> args = ["-p", "--output-format", "stream-json", "--verbose"];
        if (bare) args.Add("--bare");
        if (!string.IsNullOrWhiteSpace(model)) args.AddRange(["--model", model]);
        var tools = string.Join(",", toolSurface);
        args.AddRange(["--tools", tools, "--allowedTools", tools]);

        var env = new Dictionary<string, string>(childEnvironment ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        // Ortam penceresi verildiyse ve cagiran baskasini koymadiysa CLI'ye bildirilir.
        if (ambientContextWindow is { } window) env.TryAdd("CLAUDE_CODE_MAX_CONTEXT_TOKENS", window.ToString());

        if (launcher.Target == LaunchTarget.Windows)
            return new ClaudePrintCommand(launcher.ClaudePath ?? "claude", args, workDir, env, prompt);

        // WSL: degiskenler WSLENV ile karsiya gecer, dizin betikte secilir.
        var launch = ClaudeSessionCommand.Compose(launcher.Target, launcher.BridgeCommand, launcher.ClaudePath, args, workDir);
        return new ClaudePrintCommand(launch.FileName, launch.Arguments, null,
            WslBridge.WithWslEnvBridge(env, WslBridge.AmbientWslEnv()), prompt);
    }
}
