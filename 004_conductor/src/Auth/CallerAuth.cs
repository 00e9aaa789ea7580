/*
 * Decides for each request whether the caller may reach the matched endpoint. RequirementOf maps
 * endpoint metadata to a CallerRequirement, ResolveAsync turns the session cookie or bearer token
 * into a CallerIdentity, and DenialOf compares the two to produce an error code or null. The
 * middleware stores the identity as a request feature so IdentityOf can read it later. On a denial
 * it either writes a problem response with the status from StatusOf, or in observe mode sets the
 * verdict header and passes the code to CallerAuthLog, which limits repeated warnings.
 */
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Mcp;
using PriroTec.Conductor.Messages;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace PriroTec.Conductor.Auth;

/// <summary>
/// Caller authentication. In observe mode a denial is reported in the verdict header and logged
/// instead of enforced; operator-only endpoints are always enforced.
/// </summary>
public static class CallerAuth
{
    public const string VerdictHeader = "X-Conductor-Auth";
    private const string PatPrefix = "ts_pat_v1_";

    public static WebApplication UseConductorCallerAuth(this WebApplication app)
    {
        // If no endpoint has been matched when this runs, RequirementOf returns Open and the
        // request passes unchecked.
        app.Use(async (ctx, next) =>
        {
            var requirement = RequirementOf(ctx.GetEndpoint());
            if (requirement == CallerRequirement.Open)
            {
                await next();
                return;
            }

            // The identity is resolved and stored even for ToolDecides endpoints, so downstream
            // handlers can make their own decision through IdentityOf.
            var identity = await ResolveAsync(ctx);
            ctx.Features.Set(identity);
            if (requirement != CallerRequirement.ToolDecides)
            {
                var denial = DenialOf(identity, requirement);
                if (denial is not null)
                {
                    // Operator denials are written regardless of the Enforce setting; every other
                    // denial is enforced only when Auth.Enforce is true.
                    if (requirement == CallerRequirement.Operator
                        || ctx.RequestServices.GetRequiredService<IOptions<ConductorOptions>>().Value.Auth.Enforce)
                    {
                        await ConductorExceptionHandler.WriteAsync(ctx, Problem(denial));
                        return;
                    }
                    // In observe mode, a missing credential on a Coordinate endpoint sets the
                    // header to "observe; would-deny=auth.credential.missing" and the request
                    // still continues.
                    ctx.Response.Headers[VerdictHeader] = "observe; would-deny=" + denial;
                    ctx.RequestServices.GetRequiredService<CallerAuthLog>().WouldDeny(ctx, denial);
                }
            }
            await next();
        });
        return app;
    }

    /// <summary>
    /// Metadata is checked in a fixed order and the first match wins: anonymous, then MCP tool
    /// surface, then operator-only, then lane-key-only. For example, an endpoint carrying both
    /// AllowAnonymous and OperatorOnly metadata is Open.
    /// </summary>
    public static CallerRequirement RequirementOf(Endpoint? endpoint)
    {
        if (endpoint is null)
            return CallerRequirement.Open;
        if (endpoint.Metadata.GetMetadata<IAllowAnonymous>() is not null)
            return CallerRequirement.Open;
        // The "conductor-lane" MCP server leaves the decision to its tools; any other MCP surface
        // accepts either coordinate or sandbox rights.
        if (endpoint.Metadata.GetMetadata<McpToolSurface>() is { } surface)
            return surface.ServerName == "conductor-lane"
                ? CallerRequirement.ToolDecides
                : CallerRequirement.CoordinateOrSandbox;
        if (endpoint.Metadata.GetMetadata<OperatorOnlyMetadata>() is not null)
            return CallerRequirement.Operator;
        if (endpoint.Metadata.GetMetadata<LaneKeyOnlyMetadata>() is not null)
            return CallerRequirement.ToolDecides;
        return CallerRequirement.Coordinate;
    }

    /// <summary>
    /// Overload that checks against the default Coordinate requirement.
    /// </summary>
    public static string? DenialOf(CallerIdentity identity) => DenialOf(identity, CallerRequirement.Coordinate);

    public static string? DenialOf(CallerIdentity identity, CallerRequirement requirement)
    {
        if (requirement is CallerRequirement.Open or CallerRequirement.ToolDecides)
            return null;
        // Only a dashboard session satisfies Operator; a PAT identity never does, whatever its
        // scopes.
        if (requirement == CallerRequirement.Operator && identity.Kind == CallerKind.DashboardSession)
            return null;
        if (requirement == CallerRequirement.Coordinate && identity.CanCoordinate)
            return null;
        if (requirement == CallerRequirement.CoordinateOrSandbox && (identity.CanCoordinate || identity.CanSandbox))
            return null;
        // When no rule grants access, the identity's Failure code wins if set, so a rejected token
        // reports why it failed rather than a scope error. A caller with no credential gets
        // credential.missing; otherwise the result is operator.required or scope.forbidden.
        return identity.Failure
               ?? (identity.Kind == CallerKind.None
                   ? "auth.credential.missing"
                   : requirement == CallerRequirement.Operator ? "auth.operator.required" : "auth.scope.forbidden");
    }

    /// <summary>
    /// Authorization failures map to 403 and gateway unavailability to 503; anything else,
    /// including unknown codes, maps to 401.
    /// </summary>
    public static int StatusOf(string code) => code switch
    {
        "auth.scope.forbidden" or "auth.operator.required" or "auth.link.invalid" or "auth.lane.key.mismatch" => 403,
        "auth.gateway.unavailable" => 503,
        _ => 401,
    };

    public static CallerIdentity IdentityOf(HttpContext context) =>
        context.Features.Get<CallerIdentity>() ?? CallerIdentity.Anonymous;

    /// <summary>
    /// Returns the token only when it carries the PAT prefix; any other scheme or token yields
    /// null. "Bearer" is matched case-insensitively, but the prefix is matched case-sensitively.
    /// </summary>
    public static string? BearerTokenOf(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return null;
        var token = header["Bearer ".Length..].Trim();
        return token.StartsWith(PatPrefix, StringComparison.Ordinal) ? token : null;
    }

    private static async Task<CallerIdentity> ResolveAsync(HttpContext ctx)
    {
        // A valid dashboard cookie takes precedence over any Authorization header.
        var cookie = ctx.Request.Cookies[DashboardSessions.CookieName];
        if (cookie is not null && ctx.RequestServices.GetRequiredService<DashboardSessions>().IsSession(cookie))
            return CallerIdentity.Dashboard;

        var header = ctx.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            var token = header["Bearer ".Length..].Trim();
            if (!token.StartsWith(PatPrefix, StringComparison.Ordinal))
                return CallerIdentity.Failed("auth.credential.unsupported");
            // Validation is delegated to the registered validator and receives the request's abort
            // token.
            return await ctx.RequestServices.GetRequiredService<ICallerPatValidator>()
                .ValidateAsync(token, ctx.RequestAborted);
        }
        // An Authorization header with any scheme other than Bearer is rejected rather than
        // ignored.
        if (header.Length > 0)
            return CallerIdentity.Failed("auth.credential.unsupported");
        // A cookie that was present but is not a live session fails as session.invalid; having no
        // credential at all gives Anonymous.
        return cookie is null ? CallerIdentity.Anonymous : CallerIdentity.Failed("auth.session.invalid");
    }

    /// <summary>
    /// Title carries the raw code and Detail the message text for known codes, falling back to the
    /// code itself.
    /// </summary>
    internal static ProblemDetails Problem(string code) => new()
    {
        Title = code,
        Status = StatusOf(code),
        Detail = code switch
        {
            "auth.credential.missing" => ConductorMessages.Text("auth.credential.missing"),
            "auth.credential.unsupported" => ConductorMessages.Text("auth.credential.unsupported"),
            "auth.pat.invalid" => ConductorMessages.Text("auth.pat.invalid"),
            "auth.session.invalid" => ConductorMessages.Text("auth.session.invalid"),
            "auth.scope.forbidden" => ConductorMessages.Text("auth.scope.forbidden"),
            "auth.operator.required" => ConductorMessages.Text("auth.operator.required"),
            "auth.gateway.unavailable" => ConductorMessages.Text("auth.gateway.unavailable"),
            "auth.link.invalid" => ConductorMessages.Text("auth.link.invalid"),
            _ => code,
        },
    };
}

/// <summary>
/// One rate-limited warning per (decision, endpoint); repeats within the window are logged at debug level.
/// </summary>
public sealed class CallerAuthLog(TimeProvider time, ILogger<CallerAuthLog> logger)
{
    /// <remarks>This is a rate cap, not a product setting.</remarks>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Holds the time of the last warning-level log for each key, not the time of the last
    /// occurrence.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _lastWarned
        = new(StringComparer.Ordinal);

    public void WouldDeny(HttpContext ctx, string code)
    {
        // The route template is preferred, so /items/1 and /items/2 share one key; otherwise the
        // raw path is used, or an empty string.
        var route = ctx.GetEndpoint() is RouteEndpoint routed
            ? routed.RoutePattern.RawText
            : null;
        route ??= ctx.Request.Path.Value ?? "";
        var key = $"{code}|{ctx.Request.Method} {route}";
        var now = time.GetUtcNow();
        var warn = false;
        // Inside the window the old timestamp is kept, so the window counts from the last warning.
        // Example: a warning at 0 min, repeats at 4 and 9 min log at debug, and a repeat at 11 min
        // warns again and resets the time to 11.
        _lastWarned.AddOrUpdate(key,
            _ => { warn = true; return now; },
            (_, last) =>
            {
                if (now - last < Window)
                    return last;
                warn = true;
                return now;
            });

        var caller = CallerAuth.IdentityOf(ctx);
        // Only the first call in a window logs at warning level. Method, route, code, identity
        // kind and key id (or "-") are included.
        logger.Log(warn ? LogLevel.Warning : LogLevel.Debug,
            "Kimlik katmani (gozlem): {Method} {Route} zorlamada reddedilirdi ({Code}); "
            + "kimlik {Kind}, anahtar {KeyId}. Ayni karar {Window} boyunca tekrar uyari olarak yazilmaz.",
            ctx.Request.Method, route, code, caller.Kind, caller.KeyId ?? "-", Window);
    }
}
