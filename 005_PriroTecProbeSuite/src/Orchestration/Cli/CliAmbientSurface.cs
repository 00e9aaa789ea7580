/*
 * Immutable record holding advertised tool names, three counts, reported model, working directory
 * and optional version.
 */
namespace PriroTec.ProbeSuite.Orchestration.Cli;

public sealed record CliAmbientSurface(
    IReadOnlyList<string> ToolsAdvertised,
    int McpServerCount,
    int SkillCount,
    int AgentCount,
    string ReportedModel,
    string ReportedCwd,
    string? CliVersion = null);
