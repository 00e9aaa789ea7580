/*
 * Rejects opening a turn when the MCP config lacks any required API server, naming each missing
 * one.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

public static partial class TurnLaneSurface
{
    // mcp yuzeyi: .mcp.json api sunucularinin hepsini tasimali; eksikse tur acilmaz.
    private static void RequireApiEntries(string mcpPath, string runtimePath, string surface)
    {
        // A missing file counts as listing no servers, so every API server is reported missing.
        var present = File.Exists(mcpPath) ? ReadServers(mcpPath) : [];
        var missing = ApiServers.Where(server => !present.Contains(server)).ToList();
        if (missing.Count == 0) return;
        const string Code = "turn.surface.api.missing";
        throw ConductorException.Rejected(Code, ConductorMessages.Text(Code,
            ("surface", surface), ("path", mcpPath), ("servers", string.Join(", ", missing))));
    }
}
