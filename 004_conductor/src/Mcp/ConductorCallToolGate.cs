/*
 * Passes every MCP tool call straight through, and steps in only when the call throws an exception
 * that CallToolFailureGate.Handles accepts. In that case it builds a CallToolFailure from the tool
 * name, a copy of the call arguments and the tool's parameter list. It logs that failure and
 * rethrows it as an McpException that carries the client-facing message. AddConductorCallToolGate
 * registers the filter on the server options, and Create can be used directly with any logger.
 * Exceptions the gate does not handle propagate unchanged.
 */
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace PriroTec.Conductor.Mcp;

/// <summary>
/// MCP <c>tools/call</c> hatalarını yakalayan filtre; başarısızlığı günlüğe yazar ve istemciye
/// <see cref="McpException"/> döndürür (bkz. <see cref="Mcp.CallToolFailureGate"/>).
/// </summary>
public static class ConductorCallToolGate
{
    /// <summary>Filtrenin günlük kategorisi.</summary>
    public const string LoggerCategory = "PriroTec.Conductor.Mcp.CallTool";

    /// <summary>
    /// When parameters is null, the parameter list is looked up through McpToolParameters.For, and
    /// only once a failure actually happens.
    /// </summary>
    public static IMcpServerBuilder AddConductorCallToolGate(
        this IMcpServerBuilder builder,
        Func<string, IReadOnlyList<McpToolParameter>>? parameters = null)
    {
        // Registering through Configure<ILoggerFactory> means the filter is added when
        // McpServerOptions are built, with a logger taken from the container's factory.
        builder.Services.AddOptions<McpServerOptions>()
            .Configure<ILoggerFactory>((options, loggerFactory) =>
                options.Filters.Request.CallToolFilters.Add(
                    Create(loggerFactory.CreateLogger(LoggerCategory), parameters)));
        return builder;
    }

    /// <summary>
    /// Başarısız araç çağrısını günlüğe yazan ve istemciye açıklayıcı bir hata döndüren filtreyi kurar.
    /// </summary>
    public static McpRequestFilter<CallToolRequestParams, CallToolResult> Create(
        ILogger logger,
        Func<string, IReadOnlyList<McpToolParameter>>? parameters = null)
    {
        return next => async (context, cancellationToken) =>
        {
            try
            {
                return await next(context, cancellationToken);
            }
            catch (Exception exception) when (CallToolFailureGate.Handles(exception))
            {
                // The arguments are copied into a new dictionary, or left null when the request
                // has no params or no arguments; the tool name may also be null and is passed on
                // as is.
                var arguments = context.Params?.Arguments is null ? null : new Dictionary<string, System.Text.Json.JsonElement>(context.Params.Arguments);
                string? tool = context.Params?.Name;
                CallToolFailure failure = CallToolFailureGate.Describe(
                    tool,
                    arguments,
                    exception,
                    (parameters ?? McpToolParameters.For)(tool));

                // Bilinen koordinasyon hataları uyarı, diğerleri hata düzeyinde yazılır.
                if (failure.Known)
                    LoggerExtensions.LogWarning(logger, "{McpCallToolFailure}", failure.LogLine);
                else
                    LoggerExtensions.LogError(logger, exception, "{McpCallToolFailure}", failure.LogLine);

                // The original exception is kept as the inner exception, so the full error
                // survives for any outer handlers.
                throw new McpException(failure.ClientMessage, exception);
            }
        };
    }
}
