/*
 * Summarizes the sandbox guide for display: per-server tool counts and, when one tool is
 * requested, its server and JSON definition.
 */
using System.Text.Json;

namespace PriroTec.Conductor.Sandbox;

public sealed record SandboxGuideServer(string Server, string Import, int ToolCount);

public sealed record SandboxGuideView(
    string Version,
    string LocalPath,
    string Guide,
    string ReferenceNote,
    IReadOnlyList<SandboxGuideServer> Servers,
    string? ToolServer,
    JsonElement? Tool)
{
    public const string ToolNotFoundCode = "sandbox.guide.tool.not.found";
}
