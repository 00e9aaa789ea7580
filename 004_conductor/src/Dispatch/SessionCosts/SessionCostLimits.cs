/*
 * Two constants: a cap on cost rows per session, and a route label for unscoped sessions.
 */
namespace PriroTec.Conductor.Dispatch.SessionCosts;

public static class SessionCostLimits
{
    public const int MaxRowsPerSession = 500;
}

public static class SessionCostRoutes
{
    public const string Unscoped = "(unscoped)";
}
