using PriroTec.Conductor.Auth;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;

namespace PriroTec.Conductor.Mcp;

/// <summary>Registration of the tool access gate on the MCP services.</summary>
public static class McpToolAccessRegistration
{
    /// <summary>Adds the request identity source, the lane gate and the tool access gate to a builder.</summary>
    public static IMcpServerBuilder AddConductorToolAccessGate(this IMcpServerBuilder builder)
    {
        // Scoped: the lane token's resolution is cached per request.
        builder.Services.AddScoped<LaneKeyGate>();
        builder.Services.AddScoped<McpToolAccess>();
        builder.Services.AddOptions<McpServerOptions>().Configure(options => options.Filters.Request.CallToolFilters.Add(McpToolAccess.CreateFilter()));

        return builder;
    }
}
