namespace PriroTec.Conductor.Dispatch.Turns;

using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Services;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The worktree-side trust wiring — &quot;enablement, not authorization&quot;.
/// The orchestrator writes the worktree's own <c>.claude/settings.local.json</c>
/// before opening the lane; the driver instantiates <c>claude</c> by absolute
/// path and never mutates settings mid-flight; the fence is
/// <c>--strict-mcp-config --mcp-config</c> re-resolved per instantiation, and
/// <c>--allowedTools</c> / <c>--disallowedTools</c> are never granted here.
/// Turn observations ride the task server's node hooks (<c>post-tool.mjs</c>,
/// per-agent idempotency), not a Conductor-side turn watcher.
/// </summary>
public static class TurnEnvironment
{
    public const string McpConfigFile = ".mcp.json";
    public const string SettingsRelativePath = ".claude/settings.local.json";

    private const string EnabledServersKey = "enabledMcpjsonServers";

    /// <summary>Lane kimlik dosyasının (.mcp.json) son yazımından bu yana geçen
    /// saat. Dosya yoksa null; yenilenmeyen kimlik yaşı büyüdükçe
    /// görünür olur.</summary>
    public static double? IdentityAgeHours(string worktreePath, DateTimeOffset now)
    {
        string file = Path.Combine(worktreePath, McpConfigFile);
        if (!File.Exists(file))
        {
            return null;
        }

        return Math.Round((now - new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero)).TotalHours, 1);
    }

    // Lane kirasının canlı penceresi: 12 saat.
    public static double LeaseLifetimeHours => 12d;

    /// <summary>
    /// Declares <paramref name="worktreePath"/>'s own <c>.mcp.json</c>
    /// servers enabled for the project in the local settings file — never
    /// <c>--dangerously-skip-permissions</c>. A missing <c>.mcp.json</c> is
    /// an identity flaw; no server declared is an error too.
    /// </summary>
    public static IReadOnlyList<string> EnsureMcpTrust(string worktreePath)
    {
        string mcpConfigPath = Path.Combine(worktreePath, McpConfigFile);
        if (!File.Exists(mcpConfigPath))
        {
            throw TurnErrors.IdentityMissing(mcpConfigPath, ConductorMessages.Text("turn.environment.identity.missing#part.consequence.dispatch"));
        }

        IReadOnlyList<string> servers = ReadServerNames(mcpConfigPath);
        if (servers.Count == 0)
        {
            throw ConductorException.Rejected(
                "turn.environment.mcp.servers.empty",
                ConductorMessages.Text("turn.environment.mcp.servers.empty", ("path", mcpConfigPath)));
        }

        return TurnSettingsFile.Update(worktreePath, (root, exists) =>
        {
            JsonArray enabled = root[EnabledServersKey] as JsonArray ?? new JsonArray();
            HashSet<string> existing = enabled.Select(n => n?.GetValue<string>())
                .Where(s => s is not null).ToHashSet(StringComparer.Ordinal)!;
            List<string> added = servers.Where(s => !existing.Contains(s)).ToList();
            if (added.Count == 0 && exists)
            {
                return (false, (IReadOnlyList<string>)Array.Empty<string>());
            }

            foreach (string server in added)
            {
                enabled.Add(server);
            }

            root[EnabledServersKey] = enabled;
            return (true, (IReadOnlyList<string>)(added.Count == 0
                ? new[]
                {
                    "MCP trust: .claude/settings.local.json olusturuldu"
                }
                : new[]
                {
                    $"MCP trust: {SettingsRelativePath} icine {string.Join(", ", added)} eklendi"
                }));
        });
    }

    public static string SettingsPath(string worktreePath) =>
        Path.Combine(worktreePath, SettingsRelativePath.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// The real operating principles of claude-code's <c>--permission-mode</c> — the
    /// authoritative set belongs here, never to the tool layer (the surface in
    /// <c>Dispatch/ClaudeCode/ControlPlane.cs</c> forwards it verbatim).
    /// </summary>
    public static readonly IReadOnlyList<string> PermissionModes =
        ["acceptEdits", "auto", "bypassPermissions", "manual", "dontAsk", "plan"];

    /// <summary>
    /// <c>--permission-mode</c> validation: a value outside <c>PermissionModes</c> is
    /// an explicit rejection argument, not claude-code's own string.
    /// </summary>
    public static string ParsePermissionMode(string value)
    {
        string mode = (value ?? "").Trim();
        if (!PermissionModes.Contains(mode, StringComparer.Ordinal))
        {
            throw ConductorException.Rejected(
                "turn.permission.mode.invalid",
                ConductorMessages.Text("turn.permission.mode.invalid", ("value", value!), ("allowed", string.Join(" | ", PermissionModes))));
        }

        return mode;
    }

    private static IReadOnlyList<string> ReadServerNames(string mcpConfigPath)
    {
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(mcpConfigPath));
        return doc.RootElement.TryGetProperty("mcpServers", out JsonElement servers) && servers.ValueKind == JsonValueKind.Object
            ? servers.EnumerateObject().Select(p => p.Name).ToList()
            : new List<string>();
    }
}
