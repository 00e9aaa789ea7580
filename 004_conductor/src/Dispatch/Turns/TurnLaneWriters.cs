namespace PriroTec.Conductor.Dispatch.Turns;

// A lane's writers — MCP configuration, permissions, execution profile, backend environment and
// attribution — chosen once from the lane's runner.
public sealed record TurnLaneWriters(
    ITurnMcpWriter Mcp,
    ITurnPermissionWriter Permissions,
    ITurnProfileWriter Profile,
    ITurnBackendEnvWriter BackendEnv,
    ITurnAttributionWriter Attribution);
