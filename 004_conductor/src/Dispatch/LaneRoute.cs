namespace PriroTec.Conductor.Dispatch;

/// <summary>The lane SSE/build route (<c>/mcp/lane/{project}/{slot}</c>): carries only a
/// project URL unit and a slot URL unit. URL builders percent-encode segments in matching order.</summary>
/// <param name="Project">The lane request URL's <c>{project}</c> segment.</param>
/// <param name="Slot">The lane request URL's <c>{slot}</c> segment.</param>
public sealed record LaneRoute(string Project, string Slot)
{
    /// <summary>The literal route template — the single scoping point where the lane request URL's project and
    /// slot units meet this surface. Source of truth for the URL builder and the route
    /// mapping.</summary>
    public const string Pattern = "/mcp/lane/{project}/{slot}";

    /// <summary>The lane route URL on <paramref name="baseUrl"/> — the
    /// lane handshake passes <see cref="ClientBaseUrl"/>(the resolved listenAddress) as a DATA argument
    /// and this builder substitutes both URL units (their escaped values → the
    /// template). <c>null</c> for a blank base.</summary>
    public string? UrlOn(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl)) return null;
        var escapedProject = Uri.EscapeDataString(Project);
        var escapedSlot = Uri.EscapeDataString(Slot);
        var path = Pattern.Replace("{project}", escapedProject).Replace("{slot}", escapedSlot);
        return baseUrl.Trim().TrimEnd('/') + path;
    }

    /// <summary>The dispatch-client authority implied by the coordinator listen URL (admission-handshakes.md
    /// G7): <c>+</c>, <c>*</c>, <c>0.0.0.0</c> and <c>[::]</c> hosts become <c>localhost</c>; other hosts,
    /// scheme and port are kept. Path and query are dropped.
    /// <c>null</c> on a blank or unparseable <paramref name="listenUrl"/>.</summary>
    public static string? ClientBaseUrl(string? listenUrl)
    {
        if (string.IsNullOrWhiteSpace(listenUrl)) return null;

        // ASP.NET Core accepts <c>+</c> and <c>*</c> wildcard hosts in a listen URL, which the URI
        // parser does not take as hosts: substitute a routable host before parsing.
        var normalized = listenUrl.Trim().Replace("://+", "://localhost").Replace("://*", "://localhost");
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var listen)) return null;

        // Keep scheme, host and port only; the any-address hosts become localhost, a DNS host is kept
        // as given.
        var host = listen.Host is "0.0.0.0" or "[::]" ? "localhost" : listen.Host;
        return new UriBuilder(listen.Scheme, host, listen.Port).Uri.GetLeftPart(UriPartial.Authority);
    }
}
