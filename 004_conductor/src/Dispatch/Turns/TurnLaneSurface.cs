/*
 * Brings a worktree's .mcp.json and runtime file into line with a turn's surface list. An empty
 * list strips the API servers and deletes the runtime file. A list with mcp requires the API
 * entries to be present, and a list with sandbox requires the lane server entry to carry a bearer
 * token. Without mcp, the API servers are removed. Each removal yields a coded message, and a
 * failed requirement throws.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Dispatch.Turns;

public static partial class TurnLaneSurface
{
    public const string AgentRuntimeFile = ".agent-runtime.json";
    /// <summary>
    /// These are the servers stripped from .mcp.json whenever the surface list lacks mcp.
    /// </summary>
    public static readonly IReadOnlyList<string> ApiServers = ["agent-ops", "knowledge-base"];
    private const string ServersKey = "mcpServers";
    private const string LaneServer = "conductor-lane";
    /// <summary>
    /// LanePat searches these entries in this order, so the lane server's token wins over the
    /// agent-ops token.
    /// </summary>
    internal static readonly IReadOnlyList<string> PatEntries = [LaneServer, "agent-ops"];

    public static IReadOnlyList<string> Apply(string worktreePath, string surface)
        => ApplyCoded(worktreePath, surface).Select(c => c.Text).ToList();

    public static IReadOnlyList<CodedText> ApplyCoded(string worktreePath, string surface)
    {
        var surfaces = ExecutionProfileVocabulary.ParseSurfaceWire(
            ConductorMessages.Text("surface.unknown#part.where.turn.profile"), surface);
        var wire = ExecutionProfileVocabulary.SurfaceWire(surfaces);
        var mcpPath = Path.Combine(worktreePath, ".mcp.json");
        var runtimePath = Path.Combine(worktreePath, AgentRuntimeFile);
        // With no surfaces, the API servers and the runtime file are both removed if present, and
        // each removal is reported.
        if (surfaces.Count == 0)
        {
            var removed = RemoveApiServers(mcpPath, wire).ToList();
            if (File.Exists(runtimePath))
            {
                File.Delete(runtimePath);
                removed.Add(CodedText.Of(TurnLaneSurfaceCodes.RuntimeRemoved,
                    ConductorMessages.Text("turn.refreshed.lane.surface#runtime.removed", ("surface", wire), ("file", AgentRuntimeFile)),
                    ("surface", wire), ("file", AgentRuntimeFile)));
            }
            return removed;
        }
        var api = surfaces.Contains("mcp");
        if (api)
        {
            RequireApiEntries(mcpPath, runtimePath, wire);
        }
        if (surfaces.Contains("sandbox"))
        {
            RequireLanePat(mcpPath, wire);
        }
        // When mcp is present nothing is removed; otherwise the API servers are removed even if
        // sandbox passed its check.
        return api ? [] : RemoveApiServers(mcpPath, wire);
    }

    private static void RequireLanePat(string mcpPath, string surface)
    {
        // A missing file and a missing or malformed token both throw the same rejection.
        if (File.Exists(mcpPath) && LaneEntryCarriesPat(mcpPath))
        {
            return;
        }
        const string Code = "turn.surface.identity.missing";
        throw ConductorException.Rejected(Code, ConductorMessages.Text(Code,
            ("surface", surface), ("path", mcpPath), ("server", LaneServer)));
    }

    private static bool LaneEntryCarriesPat(string mcpPath) => EntryPat(mcpPath, LaneServer) is not null;

    internal static string? LanePat(string worktreePath)
    {
        var mcpPath = Path.Combine(worktreePath, ".mcp.json");
        if (!File.Exists(mcpPath))
        {
            return null;
        }
        // The file is reparsed for each entry tried, and null is returned when neither entry holds
        // a non-empty bearer token.
        return PatEntries.Select(server => EntryPat(mcpPath, server)).FirstOrDefault(pat => pat is not null);
    }

    private static string? EntryPat(string mcpPath, string server)
    {
        // A missing link or wrong value kind anywhere in mcpServers, server, headers or
        // Authorization yields null; invalid JSON still throws from Parse.
        using var document = JsonDocument.Parse(File.ReadAllText(mcpPath));
        if (!document.RootElement.TryGetProperty(ServersKey, out var servers)
            || servers.ValueKind != JsonValueKind.Object
            || !servers.TryGetProperty(server, out var entry)
            || entry.ValueKind != JsonValueKind.Object
            || !entry.TryGetProperty("headers", out var headers)
            || headers.ValueKind != JsonValueKind.Object
            || !headers.TryGetProperty("Authorization", out var authorization)
            || authorization.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var value = authorization.GetString()!.Trim();
        const string Bearer = "Bearer ";
        // The prefix check ignores case and the remainder is trimmed, so "bearer  abc " gives
        // "abc".
        return value.StartsWith(Bearer, System.StringComparison.OrdinalIgnoreCase)
               && value[Bearer.Length..].Trim() is { Length: > 0 } pat
            ? pat
            : null;
    }

    /// <summary>
    /// Returns the server names under mcpServers, or an empty list when that key is absent or is
    /// not an object.
    /// </summary>
    private static IReadOnlyList<string> ReadServers(string mcpPath)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(mcpPath));
        return document.RootElement.TryGetProperty(ServersKey, out var servers)
               && servers.ValueKind == JsonValueKind.Object
            ? servers.EnumerateObject().Select(p => p.Name).ToList() : new List<string>();
    }

    private static IReadOnlyList<CodedText> RemoveApiServers(string mcpPath, string surface)
    {
        if (!File.Exists(mcpPath))
        {
            return [];
        }
        // A root that is not an object is treated as empty, so nothing is removed or written.
        var document = JsonNode.Parse(File.ReadAllText(mcpPath)) as JsonObject ?? new JsonObject();
        if (document[ServersKey] is not JsonObject servers)
        {
            return [];
        }

        // Only servers that are actually present get removed and reported; if none are present,
        // the file is left untouched.
        var removed = ApiServers.Where(servers.ContainsKey).ToList();
        if (removed.Count == 0)
        {
            return [];
        }

        foreach (var server in removed)
        {
            servers.Remove(server);
        }
        // The file is rewritten indented through AtomicFile, so other keys and servers are kept
        // but the original formatting is lost.
        AtomicFile.WriteAllText(mcpPath, document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return [CodedText.Of(TurnLaneSurfaceCodes.ServersRemoved,
            ConductorMessages.Text("turn.refreshed.lane.surface#removed",
                ("surface", surface), ("file", ".mcp.json"), ("servers", string.Join(", ", removed))),
            ("surface", surface), ("file", ".mcp.json"), ("servers", removed.ToArray()))];
    }
}
