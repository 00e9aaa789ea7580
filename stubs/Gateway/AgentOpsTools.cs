// Gateway'in /mcp/agent-ops MCP sunucusunun yerine gecer (stand-in): yalniz take_over_phase araci.
// Fazin sahibi (holder) cagiranin PAT keyId'sine gecer; yanit {succeeded,result{previous_holder,holder,changed}}.
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using static GatewayStub.Store;

namespace GatewayStub;

[McpServerToolType]
public sealed class AgentOpsTools
{
    [McpServerTool(Name = "take_over_phase"), Description("Fazi cagiran seride devralir.")]
    public static CallToolResult TakeOverPhase(Store store, IHttpContextAccessor http,
        string task_ref, int phase_number, string? reason = null, string? project = null)
    {
        lock (store.Gate)
        {
            var caller = store.Caller(http.HttpContext!);
            var phase = Phase(store.Task(task_ref, project), phase_number);
            if (caller is null) return Reply(true, new { code = "auth.unauthorized", message = "gecerli PAT gerekli", status_code = 401 });
            if (phase is null) return Reply(true, new { code = "phase.not.found", message = $"faz yok: {task_ref}/{phase_number}", status_code = 404 });
            var previous = Str(phase["holder"]?["root"]);
            var holder = Str(caller["keyId"])!;
            if (previous != holder)
                phase["holder"] = new JsonObject { ["root"] = holder, ["heldAt"] = DateTimeOffset.UtcNow.ToString("O"), ["reason"] = reason };
            return Reply(false, new { succeeded = true, result = new { previous_holder = previous, holder, changed = previous != holder } });
        }
    }

    private static CallToolResult Reply(bool error, object body) => new()
    {
        IsError = error,
        Content = [new TextContentBlock { Text = JsonSerializer.Serialize(body) }],
    };
}
