/*
 * Describes the sandbox guide, keeping each server's MCP tool list as raw JSON, and finds one
 * tool's definition by name. Problems found while building references ride along in
 * ReferenceProblems, which defaults to empty.
 */
using System.Text.Json;

namespace PriroTec.Conductor.Sandbox;

/// <summary>
/// One server's entry in <see cref="SandboxGuide.References"/>. The <see cref="Json"/>
/// field is the server's MCP <c>tools/list</c> result, not a wrapping object.
/// </summary>
public sealed record SandboxGuideReference(
    string Server,
    string Import,
    IReadOnlyList<string> ToolNames,
    string Json);

public sealed record SandboxGuide(
    string Version,
    string ReferenceNote,
    IReadOnlyList<SandboxGuideReference> References,
    string RuntimeUsage)
{
    public IReadOnlyList<SandboxGuideWarning> ReferenceProblems { get; init; } = Array.Empty<SandboxGuideWarning>();

    /// <summary>
    /// Reparses each reference's JSON on every call and returns the first tool, in References
    /// order, whose name matches exactly and case-sensitively, as its server and raw JSON text;
    /// null if none matches.
    /// </summary>
    public (string Server, string Json)? FindTool(string tool)
    {
        foreach (var reference in References)
        {
            using var document = JsonDocument.Parse(reference.Json);
            // A reference whose JSON lacks a tools array is skipped rather than ending the search.
            if (!document.RootElement.TryGetProperty("tools", out var tools) ||
                tools.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var entry in tools.EnumerateArray())
            {
                if (entry.TryGetProperty("name", out var name) &&
                    name.ValueKind == JsonValueKind.String &&
                    string.Equals(name.GetString(), tool, StringComparison.Ordinal))
                {
                    return (reference.Server, entry.GetRawText());
                }
            }
        }

        return null;
    }
}
