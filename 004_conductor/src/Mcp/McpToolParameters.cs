using System.Collections.Concurrent;
using System.Reflection;
using PriroTec.Conductor.Messages;
using ModelContextProtocol.Server;

namespace PriroTec.Conductor.Mcp;

/// <summary>A wire parameter of an MCP tool: its declared name, the CLR type it binds, and whether it may be omitted.</summary>
/// <param name="Name">The JSON property name the client sends.</param>
/// <param name="ClrType">The declared parameter type, nullable unwrapped.</param>
/// <param name="Optional">The parameter carries a default value.</param>
public sealed record McpToolParameter(string Name, Type ClrType, bool Optional)
{
    /// <summary>The JSON Schema type keyword the argument binds to (the MCP schema generator's mapping).</summary>
    public string WireType
        => ClrType == typeof(string) ? ConductorMessages.Text("mcp.parameter.type#string")
            : ClrType == typeof(string[]) ? ConductorMessages.Text("mcp.parameter.type#string.array")
            : ClrType == typeof(bool) ? ConductorMessages.Text("mcp.parameter.type#boolean")
            : ClrType == typeof(int) || ClrType == typeof(long) ? ConductorMessages.Text("mcp.parameter.type#integer")
            : ClrType == typeof(double) || ClrType == typeof(decimal) ? ConductorMessages.Text("mcp.parameter.type#number")
            : ClrType.Name;
}

/// <summary>
/// The wire signature of the repository's MCP tools, read from the <c>[McpServerTool]</c> methods' own definitions.
/// <para>
/// A client often sees a tool's parameters only through its call schema (the harness's deferred tool listing), so a rejection that silently drops a retired argument looks like a defect in the value format, what was an argument is never reported to the caller. The retired argument path answers with the CURRENT parameter set.
/// </para>
/// </summary>
public static class McpToolParameters
{
    static readonly ConcurrentDictionary<Assembly, IReadOnlyDictionary<string, IReadOnlyList<McpToolParameter>>> Cache = new();

    /// <summary>Every conductor tool's wire parameter set, keyed by the wire tool name (ordinal, case-sensitive).</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<McpToolParameter>> Conductor => ForAssembly(typeof(TurnTools).Assembly);

    /// <summary>The tool definitions of an assembly, for the retired argument path and the tool's own response.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<McpToolParameter>> ForAssembly(Assembly assembly) => Cache.GetOrAdd(assembly, Build);

    /// <summary>The parameters of one tool, declaration order, or null when the name is not a conductor tool.</summary>
    public static IReadOnlyList<McpToolParameter>? For(string? toolName) => toolName is null || !Conductor.TryGetValue(toolName, out IReadOnlyList<McpToolParameter>? parameters) ? null : parameters;

    private static IReadOnlyDictionary<string, IReadOnlyList<McpToolParameter>> Build(Assembly assembly)
    {
        Dictionary<string, IReadOnlyList<McpToolParameter>> tools = new(StringComparer.Ordinal);

        foreach (Type type in assembly.GetTypes())
        {
            if (type.GetCustomAttribute<McpServerToolTypeAttribute>() is null)
            {
                continue;
            }

            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                if (method.GetCustomAttribute<McpServerToolAttribute>() is not { } tool)
                {
                    continue;
                }

                tools[tool.Name ?? method.Name] = [.. method.GetParameters()
                    .Where(static p => p.Name is not null && IsWireParameter(p.ParameterType))
                    .Select(static p => new McpToolParameter(p.Name!, Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType, p.HasDefaultValue))];
            }
        }

        return tools;
    }

    // Dependency-injected and cancellation parameters are not wire arguments; a name that is not a wire property is retired.
    private static bool IsWireParameter(Type type) => type != typeof(CancellationToken) && type != typeof(IServiceProvider) && type != typeof(McpServer) &&
        !(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(RequestContext<>)) &&
        !(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IProgress<>));
}
