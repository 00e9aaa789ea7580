/*
 * Groups the Claude-specific turn lane writers into one shared TurnLaneWriters set. Each writer
 * holds no state and passes a worktree path on to a turn helper (lane surface, environment
 * settings, session surface, backend env or commit attribution). Each helper's list of results is
 * returned to the caller.
 */
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class ClaudeTurnLaneWriters
{
    /// <summary>
    /// A single static instance is shared by all callers, which works because none of the writers
    /// keeps state.
    /// </summary>
    public static readonly TurnLaneWriters Instance = new(
        Mcp: new ClaudeTurnMcpWriter(),
        Permissions: new ClaudeTurnPermissionWriter(),
        Profile: new ClaudeTurnProfileWriter(),
        BackendEnv: new ClaudeTurnBackendEnvWriter(),
        Attribution: new ClaudeTurnAttributionWriter());
}

public sealed class ClaudeTurnMcpWriter : ITurnMcpWriter
{
    /// <summary>
    /// Joins the two result lists in order: lane surface entries come first, then the MCP trust
    /// entries.
    /// </summary>
    public IReadOnlyList<string> Apply(string worktreePath, string surface)
    {
        IReadOnlyList<string> skipped = TurnLaneSurface.Apply(worktreePath, surface);
        IReadOnlyList<string> trust = TurnEnvironment.EnsureMcpTrust(worktreePath);
        var result = new string[skipped.Count + trust.Count];
        int i = 0;
        foreach (string s in skipped) { result[i++] = s; }
        foreach (string t in trust) { result[i++] = t; }
        return result;
    }
}

public sealed class ClaudeTurnPermissionWriter : ITurnPermissionWriter
{
    public string SettingsPath(string worktreePath) =>
        TurnEnvironment.SettingsPath(worktreePath);

    public string PermissionMode(string configured) =>
        TurnEnvironment.ParsePermissionMode(configured);

    public IReadOnlyList<string> SelfWriteDeny => SelfWriteDenyRules;

    public static readonly IReadOnlyList<string> SelfWriteDenyRules =
    [
        "Edit(.claude/**)", "Write(.claude/**)",
        "Edit(**/.claude/**)", "Write(**/.claude/**)",
        "Edit(.claude/settings*.json)", "Write(.claude/settings*.json)",
        "Edit(**/.claude/settings*.json)", "Write(**/.claude/settings*.json)",
        "Edit(.mcp.json)", "Write(.mcp.json)",
        "Edit(**/.mcp.json)", "Write(**/.mcp.json)",
        // git rm/mv ile ayni dosyalara dokunmak Edit/Write korumasini atlar.
        "Bash(git rm *.claude*)", "Bash(git mv *.claude*)",
        "Bash(git rm *.claude*settings*.json*)", "Bash(git mv *.claude*settings*.json*)",
        "Bash(git rm *.mcp.json*)", "Bash(git mv *.mcp.json*)",
    ];
}

public sealed class ClaudeTurnProfileWriter : ITurnProfileWriter
{
    /// <summary>
    /// This editor name is what ProfileSyncEditor reports.
    /// </summary>
    public const string Editor = "claude-code";

    public string ProfileSyncEditor => Editor;

    public IReadOnlyList<string> ApplySessionSurface(string worktreePath, IEnumerable<string> residualOff) =>
        TurnSessionSurface.Apply(worktreePath, residualOff);
}

public sealed class ClaudeTurnBackendEnvWriter : ITurnBackendEnvWriter
{
    /// <summary>
    /// Only a local profile builds an environment, from the local model values, loaded context
    /// tokens and local budget. Any other profile passes null to TurnBackendEnv.Apply.
    /// </summary>
    public IReadOnlyList<string> Apply(string worktreePath, TurnExecutionProfile profile, LocalModelValues local) =>
        TurnBackendEnv.Apply(worktreePath, profile.IsLocal
            ? ClaudeLocalRunner.BuildTurnEnv(local, profile.LoadedContextTokens, profile.LocalBudget)
            : null);
}

public sealed class ClaudeTurnAttributionWriter : ITurnAttributionWriter
{
    public IReadOnlyList<string> Apply(string worktreePath, string attribution) =>
        TurnCommitAttribution.Apply(worktreePath, attribution);
}
