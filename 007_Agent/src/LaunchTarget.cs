namespace PriroTec.AgentCli;

/// <summary>
/// Where an inference agent's session runs.
/// </summary>
public enum LaunchTarget
{
    /// <summary>The session runs inside a WSL distro, launched from Windows.</summary>
    Wsl,

    /// <summary>The session runs directly on Windows.</summary>
    Windows,
}
