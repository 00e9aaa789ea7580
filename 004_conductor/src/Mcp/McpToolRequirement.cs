/*
 * Enum of the requirements an MCP tool can carry: open, coordinate, sandbox, or lane key.
 */
namespace PriroTec.Conductor.Mcp;

public enum McpToolRequirement
{
    Open,
    Coordinate,
    Sandbox,
    LaneKey
}
