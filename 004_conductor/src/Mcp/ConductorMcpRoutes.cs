/*
 * Maps two MCP endpoints on the same MCP handler and tells them apart only by the McpToolSurface
 * attached as endpoint metadata. The server options are shaped for each request by
 * ConfigureSessionAsync, which reads that surface from the matched endpoint. It sets
 * serverInfo.name and replaces the tool collection with the surface's tools that McpToolAccess
 * does not deny. SurfaceOf, IsCoordinatorRoute and LaneRouteOf read the same metadata and route
 * values, so other code can tell which route a request arrived on. MapConductorMcp reads the
 * transport's Stateless flag, so the GET/DELETE rejection endpoints appear only when the transport
 * is stateless.
 */
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Mcp;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace PriroTec.Conductor.Mcp;

/// <summary>
/// Koordinatör (<c>/mcp</c>) ve lane (<c>/mcp/lane/{project}/{slot}</c>) MCP yollarını kurar;
/// her yolun araç yüzeyi endpoint metadata'sı olarak taşınır.
/// </summary>
public static class ConductorMcpRoutes
{
    /// <summary>Koordinatör MCP yolu.</summary>
    public const string CoordinatorPattern = "/mcp";

    /// <summary>Lane MCP yolu; <c>{project}</c> ve <c>{slot}</c> yol değerleriyle.</summary>
    public const string LanePattern = "/mcp/lane/{project}/{slot}";

    /// <summary>İki yolun MCP <c>serverInfo.name</c> değerleri.</summary>
    public const string CoordinatorServerName = "conductor";
    public const string LaneServerName = "conductor-lane";

    /// <summary>MCP <c>serverInfo.version</c>.</summary>
    public const string ServerVersion = "1.0.0";

    /// <summary>Durumsuz HTTP taşımasını ve istek başına araç süzgecini ayarlar.</summary>
    public static IMcpServerBuilder WithConductorHttpTransport(this IMcpServerBuilder builder) =>
        builder.WithHttpTransport(o =>
        {
            // Stateless mode keeps no session between requests, so per-request option shaping
            // through ConfigureSessionOptions is what gives each route its own tool list.
            o.Stateless = true;

            o.ConfigureSessionOptions = ConfigureSessionAsync;
        });

    /// <summary>
    /// İki MCP yolunu eşler; durumsuz modda aynı yollardaki GET ve DELETE 405 ile reddedilir.
    /// </summary>
    public static IEndpointRouteBuilder MapConductorMcp(this IEndpointRouteBuilder endpoints)
    {
        // The attached metadata instance is what ConfigureSessionAsync and SurfaceOf find later;
        // without it a request falls back to the coordinator name and an empty tool list.
        endpoints.MapMcp(CoordinatorPattern).WithMetadata(Coordinator);
        endpoints.MapMcp(LanePattern).WithMetadata(Lane);

        // The options are resolved here at mapping time, so the transport must already be
        // configured stateless for these extra endpoints to be mapped.
        if (endpoints.ServiceProvider.GetRequiredService<IOptions<HttpServerTransportOptions>>().Value.Stateless)
        {
            // The rejection endpoints carry the same surface metadata, so the route helpers work
            // on rejected requests too.
            endpoints.MapMethods(CoordinatorPattern, StatelessRejectedMethods, MethodNotAllowed)
                .WithMetadata(Coordinator);
            endpoints.MapMethods(LanePattern, StatelessRejectedMethods, MethodNotAllowed)
                .WithMetadata(Lane);
        }

        return endpoints;
    }

    /// <summary>Durumsuz modda reddedilen metotlar.</summary>
    private static readonly string[] StatelessRejectedMethods = [HttpMethods.Get, HttpMethods.Delete];

    private static IResult MethodNotAllowed(HttpContext context)
    {
        // The Allow header tells the client that POST is the only method accepted on these paths.
        context.Response.Headers.Allow = HttpMethods.Post;
        return Results.StatusCode(StatusCodes.Status405MethodNotAllowed);
    }

    /// <summary>
    /// Her istekte sunucu adını yola göre ayarlar ve <c>tools/list</c>'i yolun yüzeyindeki,
    /// erişimi <see cref="McpToolAccess"/> tarafından reddedilmeyen araçlarla sınırlar.
    /// </summary>
    public static Task ConfigureSessionAsync(HttpContext context, McpServerOptions options, CancellationToken cancellationToken)
    {
        // This is null when the matched endpoint has no surface, for example a request outside the
        // two MCP routes.
        McpToolSurface? surface = context.GetEndpoint()?.Metadata.GetMetadata<McpToolSurface>();

        // Without a surface the server still reports the coordinator name.
        options.ServerInfo = new Implementation
        {
            Name = surface?.ServerName ?? CoordinatorServerName,
            Version = ServerVersion,
        };

        // A fresh collection is built for every request; when surface is null it stays empty, so
        // no tools are listed at all.
        var tools = new McpServerPrimitiveCollection<McpServerTool>();
        if (surface is not null)
        {
            var access = context.RequestServices.GetRequiredService<McpToolAccess>();
            // A null ToolCollection is treated as empty.
            foreach (McpServerTool tool in options.ToolCollection ?? [])
            {
                // For example, on the lane route dispatch_turn is skipped because only the
                // coordinator surface has it, while read_build_result appears on both routes.
                if (!surface.Tools.Contains(tool.ProtocolTool.Name))
                    continue;   // bu yolun yüzeyinde değil

                // Access is checked against this route's surface, so the same tool can be judged
                // under different requirements, such as read_build_result, which needs Coordinate
                // on the coordinator route and LaneKey on the lane route.
                if (access.DenialOf(surface, tool.ProtocolTool.Name) is not null)
                    continue;   // erişim reddedildi

                tools.Add(tool);
            }
        }

        // The filtered collection replaces the registered one on this request's options only.
        options.ToolCollection = tools;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Bu isteğin araç yüzeyi; yoksa <c>null</c>.
    /// </summary>
    public static McpToolSurface? SurfaceOf(HttpContext? context) =>
        context?.GetEndpoint()?.Metadata.GetMetadata<McpToolSurface>();

    /// <summary>
    /// İsteğin koordinatör yolundan gelip gelmediği.
    /// </summary>
    public static bool IsCoordinatorRoute(HttpContext? context) =>
        (context?.GetEndpoint()?.Metadata.GetMetadata<McpToolSurface>()) == Coordinator;

    /// <summary>
    /// İsteğin <c>{project}</c> ve <c>{slot}</c> yol değerleri; yoksa boş dize.
    /// </summary>
    public static LaneRoute LaneRouteOf(HttpContext? context) =>
        new((context?.GetRouteValue("project")?.ToString() ?? string.Empty),
            (context?.GetRouteValue("slot")?.ToString() ?? string.Empty));

    /// <summary>
    /// Koordinatör yolunun araç yüzeyi.
    /// </summary>
    public static readonly McpToolSurface Coordinator = new(
        CoordinatorServerName,
        new Dictionary<string, McpToolRequirement>
        {
            ["dispatch_turn"] = McpToolRequirement.Coordinate,
            ["dispatch_issue_turn"] = McpToolRequirement.Coordinate,
            ["accept_turn"] = McpToolRequirement.Coordinate,
            ["list_turns"] = McpToolRequirement.Coordinate,
            ["close_turn"] = McpToolRequirement.Coordinate,
            ["read_turn_events"] = McpToolRequirement.Coordinate,
            ["revive_turn"] = McpToolRequirement.Coordinate,
            ["take_over_turns"] = McpToolRequirement.Coordinate,
            ["read_accept_gate"] = McpToolRequirement.Coordinate,
            ["read_turn_birth"] = McpToolRequirement.Coordinate,
            ["rerun_accept_gate"] = McpToolRequirement.Coordinate,
            ["read_readiness"] = McpToolRequirement.Coordinate,
            ["read_build_result"] = McpToolRequirement.Coordinate,
            ["ack_turn_signals"] = McpToolRequirement.Coordinate,
            ["run_sandbox_job"] = McpToolRequirement.Sandbox,
            ["read_sandbox_result"] = McpToolRequirement.Sandbox,
            ["read_sandbox_guide"] = McpToolRequirement.Sandbox,
        });

    /// <summary>
    /// Lane yolunun araç yüzeyi.
    /// </summary>
    public static readonly McpToolSurface Lane = new(
        LaneServerName,
        new Dictionary<string, McpToolRequirement>
        {
            ["request_build"] = McpToolRequirement.LaneKey,
            ["request_measurement"] = McpToolRequirement.LaneKey,
            ["read_build_result"] = McpToolRequirement.LaneKey,
            ["sync_lane_cone"] = McpToolRequirement.LaneKey,
            ["read_ci_ancestry"] = McpToolRequirement.LaneKey,
            ["request_lock_refresh"] = McpToolRequirement.LaneKey,
            ["read_lock_refresh_result"] = McpToolRequirement.LaneKey,
            ["signal_turn_return"] = McpToolRequirement.LaneKey,
            ["run_sandbox_job"] = McpToolRequirement.LaneKey,
            ["read_sandbox_result"] = McpToolRequirement.LaneKey,
            ["read_sandbox_guide"] = McpToolRequirement.LaneKey,
        });
}
