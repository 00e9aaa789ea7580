using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using PriroTec.Conductor.Errors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace PriroTec.Conductor.Auth;

/// <summary>A dashboard session and its broker-issued link redemption.</summary>
public sealed class DashboardSessions(TimeProvider time)
{
    public const string CookieName = "conductor_session";
    public static readonly TimeSpan LinkLifetime = TimeSpan.FromMinutes(2);

    private readonly byte[] session = Encoding.ASCII.GetBytes(NewToken());
    private readonly ConcurrentDictionary<string, (DateTimeOffset ExpiresAt, string Target)> links = new(StringComparer.Ordinal);

    public static string LinkPath(string ticket) => "/conductor/auth/link/" + ticket;

    public string IssueLink(string? target = null)
    {
        var now = time.GetUtcNow();
        foreach (var (expiredKey, expired) in links)
        {
            if (expired.ExpiresAt <= now)
                links.TryRemove(expiredKey, out _);
        }
        var ticket = NewToken();
        // No target means the root; the handler redirects here afterwards.
        links[ticket] = (now + LinkLifetime, LocalTarget(target));
        return ticket;
    }

    /// <summary>
    /// Fully qualified at issue. The target travels with the ticket rather than in the URI.
    /// </summary>
    public Uri IssueLinkUri(Uri root, string? target = null) => new(root, LinkPath(IssueLink(target)));

    public string? Redeem(string ticket) => RedeemLink(ticket)?.Session;

    public (string Session, string Target)? RedeemLink(string ticket)
    {
        if (!links.TryRemove(ticket, out var link) || link.ExpiresAt <= time.GetUtcNow())
            return null;
        return (Encoding.ASCII.GetString(session), link.Target);
    }

    /// <summary>
    /// Only a local path survives. Conductor redirects its own link surface, so anything else —
    /// a bare <c>//host</c>, a scheme, <c>\</c> — could only ever be an offsite hand-off or one
    /// parser's interpretation; fixed once here so that no client behaves differently.
    /// </summary>
    internal static string LocalTarget(string? target) =>
        target is { Length: > 0 } t && t[0] == '/' && (t.Length == 1 || t[1] is not ('/' or '\\')) ? t : "/";

    /// <summary>Constant-time compare of the presented cookie against the one issued this process.</summary>
    public bool IsSession(string? value) =>
        !string.IsNullOrEmpty(value) && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(value), session);

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
}

/// <summary>The GET that cashes a dashboard login ticket.</summary>
/// <remarks>
/// The cookie is HttpOnly, SameSite=Strict and Path=/; an unknown, expired or already redeemed
/// ticket gets the same refusal.
/// </remarks>
public static class DashboardSessionEndpoints
{
    public static async Task GetLink(string ticket, HttpContext context, DashboardSessions sessions)
    {
        var redeemed = sessions.RedeemLink(ticket);
        if (redeemed is not { } link)
        {
            // Same envelope as every other Conductor refusal.
            await ConductorExceptionHandler.WriteAsync(context, CallerAuth.Problem("auth.link.invalid"));
            return;
        }

        context.Response.Cookies.Append(DashboardSessions.CookieName, link.Session, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Path = "/",
            IsEssential = true,
            // Session cookie: no expiry is set.
        });
        context.Response.Headers.CacheControl = "no-store";
        // The ticket path has done its job; what follows must not be the same URL, or a refresh
        // burns nothing useful and a back-button retries a ticket that is already spent.
        context.Response.Redirect(link.Target);
    }
}
