namespace PriroTec.Conductor.Configuration;

/// <summary>Cursor Composer 2 turlari: komut sargisi ve agent yolu.</summary>
public sealed class CursorRunnerOptions
{
	public string Command { get; set; } = "wsl";

	/// <summary>wsl bash -lc tilde'i acar; agent ikilisinin varsayilan yolu.</summary>
	public string AgentPath { get; set; } = "~/.local/bin/agent";
}
