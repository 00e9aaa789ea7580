/*
 * Fixed English notes for lane setup messages. {0} takes the lane for composite formatting.
 */
namespace PriroTec.Conductor.Cli.Messages;

/// <summary>Serit hazirlik mesajinin MCP yapilandirma notlari.</summary>
public static class LaneMessages
{
    public const string ConductorLaneSeatSkipped = "lane '{0}' has no conductor-lane route, so no MCP seat was written for it";
    public const string McpConfigSkipped = " No MCP config was written.";
}
