namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>A fresh turn launch.</summary>
public sealed record TurnLaunchSpec(
    string SessionName,
    string Body,
    string WorktreePath,
    string SettingsPath,
    string PermissionMode,
    IReadOnlyList<string> AllowedTools,
    IReadOnlyList<string> DisallowedTools,
    string Model,
    string Effort);
