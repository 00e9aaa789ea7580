/*
 * Marks a route with its turn operation and adds a filter that resolves TurnActorGate per request
 * and calls Require before the handler runs.
 */
using System;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record TurnOperationMetadata(string Operation);

public static class TurnRoleEndpointFilter
{
    public static RouteHandlerBuilder RequireTurnRole(this RouteHandlerBuilder builder, string operation)
    {
        // Throws ArgumentException at route setup for an operation missing from GatedOperations,
        // so no route is mapped without a gate entry.
        if (!TurnActorGate.GatedOperations.ContainsKey(operation))
            throw new ArgumentException(
                $"'{operation}' kapili islem tablosunda yok (TurnActorGate.GatedOperations); rota kapisiz kalirdi.",
                nameof(operation));

        return builder
            .WithMetadata(new TurnOperationMetadata(operation))
            .AddEndpointFilter(async (context, next) =>
            {
                var gate = context.HttpContext.RequestServices.GetRequiredService<TurnActorGate>();
                gate.Require(operation);
                return await next(context);
            });
    }
}
