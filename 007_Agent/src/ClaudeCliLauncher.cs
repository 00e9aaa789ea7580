namespace PriroTec.AgentCli;

/// <summary>
/// claude CLI'nin nasil baslatildigi: hedef (WSL ya da Windows), WSL kopru komutu ve claude yolu.
/// </summary>
public sealed record ClaudeCliLauncher(LaunchTarget Target, string? BridgeCommand, string? ClaudePath)
{
    /// <summary>Varsayilan WSL kopru komutu.</summary>
    public const string DefaultBridge = "wsl";

    /// <summary>WSL icindeki verilen claude yolu.</summary>
    public static ClaudeCliLauncher Wsl(string claudePath) => new(LaunchTarget.Wsl, DefaultBridge, claudePath);

    /// <summary>WSL icinde PATH'teki claude.</summary>
    public static ClaudeCliLauncher WslDefault { get; } = Wsl("claude");
}
