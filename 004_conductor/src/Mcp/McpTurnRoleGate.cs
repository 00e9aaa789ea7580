using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Messages;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace PriroTec.Conductor.Mcp;

// The owner-only surface, enforced on the LIVE path. This is the
// McpServerOptions.Filters.Request.CallToolFilters stage: every call to a gated tool goes
// through TurnActorGate.Require before the handler runs, so a rejected caller never
// reaches the handler.
public static class TurnRoleCallToolFilter
{
    public static IMcpServerBuilder AddConductorTurnRoleGate(this IMcpServerBuilder builder)
    {
        builder.Services.AddOptions<McpServerOptions>().Configure(options =>
        {
            options.Filters.Request.CallToolFilters.Add(Create());
        });
        return builder;
    }

    public static McpRequestFilter<CallToolRequestParams, CallToolResult> Create()
    {
        return next => async (context, cancellationToken) =>
        {
            var tool = context.Params?.Name;
            if (tool is not null && TurnActorGate.GatedOperations.ContainsKey(tool))
            {
                var services = context.Services
                    ?? throw new InvalidOperationException(ConductorMessages.Text(
                        "mcp.role.gate.scope.missing", ("tool", tool)));
                services.GetRequiredService<TurnActorGate>().Require(tool);
            }

            return await next(context, cancellationToken);
        };
    }
}
