using System.Text.Json;
using PriroTec.Conductor.Dispatch.Turns;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace PriroTec.Conductor.Mcp;

/// <summary>Registration of the retired argument path on the tool call pipeline.</summary>
public static class RetiredArgumentCallToolFilter
{
    /// <summary>
    /// Adds the retired argument path to a builder's call tool pipeline.
    /// <para>
    /// It runs BEFORE the tool is invoked, so a retired argument is rejected without any side effect of its tool.
    /// </para>
    /// </summary>
    public static IMcpServerBuilder AddConductorRetiredArgumentGate(this IMcpServerBuilder builder)
    {
        builder.Services.AddOptions<McpServerOptions>().Configure(options =>
            options.Filters.Request.CallToolFilters.Add(Create()));



        return builder;
    }

    /// <summary>
    /// The filter itself: the argument names of a named tool call are checked against the tool's current parameter set before the call goes on.
    /// </summary>
    public static McpRequestFilter<CallToolRequestParams, CallToolResult> Create() => next => async (context, cancellationToken) =>
    {
        if (context.Params is { Name: { } tool, Arguments: { Count: > 0 } arguments })
        {
            TurnRetiredArguments.Reject(tool, arguments.Keys);
        }

        return await next(context, cancellationToken);
    };
}
