/*
 * Defines TurnWaitStates: ready, or one of these instead: disjoint, a WSL coordinator, a missing
 * CLI or MCP config, an unresolved address, or handed over.
 */
using System.Text.Json;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnWaitStates
{
    public const string Ready = "ready";
    public const string Disjoint = "disjoint";
    public const string CoordinatorWsl = "coordinator-wsl";
    public const string CliMissing = "cli-missing";
    public const string McpConfigMissing = "mcp-config-missing";
    public const string AddressUnresolved = "address-unresolved";
    public const string HandedOver = "handed-over";
}
