/*
 * Bundles the writers a lane uses. The MCP and profile writers are required; the permission,
 * attribution and turn-backend writers default to null.
 */
using System.Text.Json;
using PriroTec.AgentCli;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record TurnLaneWriters(
    ITurnMcpWriter Mcp,
    ITurnProfileWriter Profile,
    ITurnPermissionWriter? Permission = null,
    ITurnAttributionWriter? Attribution = null,
    ITurnBackendEnvWriter? TurnBackend = null);
