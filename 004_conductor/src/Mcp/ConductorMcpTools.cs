/*
 * Registers the conductor tools from one assembly, then rewrites each registered tool's protocol
 * metadata once the server options are resolved. For a tool whose name matches a method found by
 * reflection, the input and output schemas are replaced with ones rebuilt from that method using
 * the schema serializer options. Every tool then loses "default" on its optional input properties,
 * at any depth, and has the place tokens in its description expanded. The name-to-method map is
 * cached per assembly. A weak table marks each rewritten protocol tool, so a later post-configure
 * pass skips it.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using PriroTec.Conductor.Messages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ModelContextProtocol.Server;

namespace PriroTec.Conductor.Mcp;

public static class ConductorMcpTools
{
    /// <summary>
    /// Kept apart from ConductorMcpJsonOptions.Create(), which registration uses; only the rebuilt
    /// schemas are produced with these options.
    /// </summary>
    private static readonly JsonSerializerOptions SchemaOptions = ConductorMcpJsonOptions.CreateForSchema();
    /// <summary>
    /// Filled on first use by ToolMethods and reused by every later post-configure pass for the
    /// same assembly.
    /// </summary>
    private static readonly ConcurrentDictionary<Assembly, IReadOnlyDictionary<string, MethodInfo>> MethodCache = new();
    /// <summary>
    /// Holds its keys weakly, so an entry does not keep a dropped tool alive; only the presence of
    /// a key matters.
    /// </summary>
    private static readonly ConditionalWeakTable<ModelContextProtocol.Protocol.Tool, object> Stripped = new();
    /// <summary>
    /// The value stored for each key; it is never read.
    /// </summary>
    private static readonly object Marker = new();

    /// <summary>
    /// With no assembly given, the assembly that holds TurnTools is scanned.
    /// </summary>
    public static IMcpServerBuilder WithConductorTools(this IMcpServerBuilder builder, Assembly? toolAssembly = null)
    {
        var assembly = toolAssembly ?? typeof(TurnTools).Assembly;
        builder.WithToolsFromAssembly(assembly, ConductorMcpJsonOptions.Create());
        // PostConfigure runs after all Configure calls for McpServerOptions, so ToolCollection
        // already holds the tools that WithToolsFromAssembly added.
        builder.Services.AddOptions<McpServerOptions>().PostConfigure<IServiceProvider>(
            (options, services) =>
            {
                var methods = ToolMethods(assembly);
                // A null ToolCollection becomes an empty collection, so the loop does nothing.
                foreach (var tool in options.ToolCollection ??
                                     new McpServerPrimitiveCollection<McpServerTool>(null))
                {
                    // The check and the Add happen under one lock. ConditionalWeakTable.Add throws
                    // if the key already exists, so two passes must not both get past the check.
                    lock (Stripped)
                    {
                        if (Stripped.TryGetValue(tool.ProtocolTool, out _)) continue;
                        // The schemas are rebuilt straight from the method, so no tool instance is created.
                        if (methods.TryGetValue(tool.ProtocolTool.Name, out var method))
                        {
                            // The provider handed to PostConfigure goes into the schema tool's
                            // create options.
                            var schemaSource = CreateSchemaSource(method, services);
                            tool.ProtocolTool.InputSchema = schemaSource.ProtocolTool.InputSchema;
                            tool.ProtocolTool.OutputSchema = schemaSource.ProtocolTool.OutputSchema;
                        }

                        // Runs for every tool, including tools with no matching method, whose
                        // original schema is kept.
                        tool.ProtocolTool.InputSchema = StripOptionalDefaults(tool.ProtocolTool.InputSchema);
                        // A null description stays null.
                        if (tool.ProtocolTool.Description != null)
                            tool.ProtocolTool.Description = DescriptionText(tool.ProtocolTool.Description);
                        // Marked only after all rewrites succeed, so a throwing step leaves the
                        // tool unmarked.
                        Stripped.Add(tool.ProtocolTool, Marker);
                    }
                }
            });
        return builder;
    }

    /// <summary>Builds a tool from the method only to read its schemas; invoking a non-static one
    /// throws instead of creating an instance.</summary>
    public static McpServerTool CreateSchemaSource(MethodInfo method, IServiceProvider? services = null)
    {
        // Static methods get a null target. An instance method gets a factory that throws with a
        // localized message, so schemas can be read without building any instance.
        var options = new McpServerToolCreateOptions { Services = services, SerializerOptions = SchemaOptions };
        return method.IsStatic
            ? McpServerTool.Create(method, target: null, options: options)
            : McpServerTool.Create(method, _ => throw new InvalidOperationException(
                ConductorMessages.Text("mcp.schema.source.invoked")), options);
    }
    /// <summary>Expands the place tokens in a tool description.</summary>
    public static string DescriptionText(string description) => ConductorMessages.ExpandPlaces(description);

    /// <summary>
    /// Scans only types that carry McpServerToolType, and only their public declared instance and
    /// static methods that carry McpServerTool. The key is the attribute's Name, falling back to
    /// the method name. For example, RequestBuildAsync is stored under "request_build". When two
    /// methods share a name, the later one overwrites the earlier.
    /// </summary>
    private static IReadOnlyDictionary<string, MethodInfo> ToolMethods(Assembly assembly) =>
        MethodCache.GetOrAdd(assembly, static a =>
        {
            var result = new Dictionary<string, MethodInfo>(StringComparer.Ordinal);
            foreach (var type in a.GetTypes())
            {
                if (type.GetCustomAttribute<McpServerToolTypeAttribute>() == null) continue;
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance |
                                                       BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    if (method.GetCustomAttribute<McpServerToolAttribute>() is { } attr)
                        result[attr.Name ?? method.Name] = method;
                }
            }
            return result;
        });

    /// <summary>
    /// A JsonElement is read-only, so the schema is parsed into a mutable JsonNode, edited, and
    /// serialized back.
    /// </summary>
    private static JsonElement StripOptionalDefaults(JsonElement inputSchema)
    {
        var node = JsonNode.Parse(inputSchema.GetRawText())!;
        StripNode(node);
        return JsonSerializer.SerializeToElement(node);
    }

    /// <summary>
    /// Recursive. Null, arrays and plain values return at once; only objects are edited or walked.
    /// </summary>
    private static void StripNode(JsonNode? node)
    {
        if (node is not JsonObject obj) return;
        if (obj["properties"] is JsonObject properties)
        {
            // Null entries in "required" end up as null in the set. With no "required" array the
            // set is empty, so every property counts as optional.
            var required = obj["required"] is JsonArray req
                ? req.Select(r => r?.GetValue<string>()).ToHashSet(StringComparer.Ordinal)
                : [];
            foreach (var (name, child) in properties)
            {
                // An optional enum must not smuggle its first member back in as a default;
                // required members stay untouched (the schema says they are required).
                if (!required.Contains(name) && child is JsonObject prop) prop.Remove("default");
                // Recursion covers required properties too, so optional members nested inside a
                // required object are still stripped.
                StripNode(child);
            }
        }

        // A boolean additionalProperties is not a JsonObject and returns at once.
        StripNode(obj["items"]);
        StripNode(obj["additionalProperties"]);
        // Only these three combinator keywords are descended into.
        foreach (var combinator in new[] { "anyOf", "oneOf", "allOf" })
        {
            if (obj[combinator] is not JsonArray arr) continue;
            foreach (var child in arr) StripNode(child);
        }
    }
}
