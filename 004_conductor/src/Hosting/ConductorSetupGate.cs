using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace PriroTec.Conductor.Hosting;

/// <summary>
/// Wires the setup gate onto both surfaces.
/// </summary>
public static class ConductorSetupGate
{
    /// <summary>
    /// The HTTP surface: the endpoint refuses while setup is incomplete.
    /// </summary>
    public static RouteHandlerBuilder RequireConductorSetup(this RouteHandlerBuilder builder) => builder.AddEndpointFilter(
        async (context, next) =>
        {
            HttpRequest request = context.HttpContext.Request;
            context.HttpContext.RequestServices.GetRequiredService<ConductorSetup>()
                .Require($"{request.Method} {request.Path}");
            return await next(context);
        });

    /// <summary>
    /// The MCP surface. A request filter wraps the tool handler itself, so gated tools refuse before
    /// their handler runs.
    /// </summary>
    public static McpRequestFilter<CallToolRequestParams, CallToolResult> Create() => next => async (context, cancellationToken) =>
    {
        string? name = context.Params?.Name;
        if (name is not null && ConductorSetup.GatedTools.Contains(name))
        {
            IServiceProvider services = context.Services ?? throw new InvalidOperationException(
                Messages.ConductorMessages.Text("host.setup.gate.scope.missing", ("name", name)));
            services.GetRequiredService<ConductorSetup>().Require(name);
        }

        return await next(context, cancellationToken);
    };

    /// <summary>Adds the gate to the process's MCP surface; safe to call exactly once per app.</summary>
    public static IMcpServerBuilder AddConductorSetupGate(this IMcpServerBuilder builder)
    {
        builder.Services.AddOptions<McpServerOptions>().Configure(options => options.Filters.Request.CallToolFilters.Add(Create()));
        return builder;
    }
}
