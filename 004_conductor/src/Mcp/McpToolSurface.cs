namespace PriroTec.Conductor.Mcp;

/// <summary>
/// Bir MCP HTTP yolunun sunucu adı, ilan edebildiği araçlar ve her aracın şartı.
/// </summary>
/// <param name="serverName">MCP <c>serverInfo.name</c> değeri.</param>
/// <param name="tools">Yolun ilan edebildiği araç adları ve şartları.</param>
public sealed class McpToolSurface(
    string serverName,
    IReadOnlyDictionary<string, McpToolRequirement> tools)
{
    private readonly Dictionary<string, McpToolRequirement> requirements = new(tools, StringComparer.Ordinal);

    /// <summary>MCP <c>serverInfo.name</c> değeri.</summary>
    public string ServerName { get; } = serverName;

    public IReadOnlySet<string> Tools { get; } =
        tools.Keys.ToHashSet(StringComparer.Ordinal);

    /// <summary>İsimli aracın şartı, eğer bu yolun ilan edebildiği bir araç değilse <c>null</c>.</summary>
    public McpToolRequirement? RequirementOf(string tool) =>
        requirements.TryGetValue(tool, out McpToolRequirement requirement) ? requirement : null;
}
