using System.Text.Json;

namespace PriroTec.Conductor.Auth;

/// <summary>
/// Who the caller is, as resolved from the request.
///
/// Scopes are exact, <c>partition:service:action</c> (a bare <c>service:action</c> reads as under
/// <c>*</c>); roles come from <c>actor:&lt;role&gt;</c> scopes.
/// </summary>
public sealed record CallerIdentity(
    CallerKind Kind,
    IReadOnlyList<string> Scopes,
    string? KeyId,
    string? UserName,
    string? Failure)
{
    public static readonly CallerIdentity Anonymous = new(CallerKind.None, [], null, null, null);
    public static readonly CallerIdentity Dashboard = new(CallerKind.DashboardSession, [], null, "dashboard", null);

    public static CallerIdentity Failed(string code) => new(CallerKind.None, [], null, null, code);

    public static CallerIdentity FromPat(
        string? scopes,
        string keyId,
        string userName) =>
        new(CallerKind.Pat, ParseScopes(scopes), keyId, userName, null);

    public bool CanCoordinate => Kind switch
    {
        CallerKind.DashboardSession => true,
        CallerKind.Pat => Scopes.Any(IsCoordinateScope),
        _ => false,
    };

    public bool CanSandbox => Kind == CallerKind.Pat && Scopes.Any(IsSandboxScope);

    /// <summary>
    /// Exact match on Conductor's own scopes; a bare <c>service:action</c> counts as under <c>*</c>.
    /// Nothing is prefix-matched and no wildcard action is accepted.
    /// </summary>
    public static bool IsCoordinateScope(string scope) => IsLiteralScope(scope, CoordinateService, CoordinateAction);
    public static bool IsSandboxScope(string scope) => IsLiteralScope(scope, CoordinateService, SandboxAction);

    private static bool IsLiteralScope(string scope, string service, string action)
    {
        var parts = scope.Trim().Split(':');
        if (parts.Length == 2)
            parts = ["*", parts[0], parts[1]];
        return parts.Length == 3 && parts[0].Length > 0 && string.Equals(parts[1], service, StringComparison.Ordinal) &&
               string.Equals(parts[2], action, StringComparison.Ordinal);
    }

    public const string CoordinateService = "conductor";
    public const string CoordinateAction = "coordinate";
    public const string SandboxAction = "sandbox";

    private const string ActorService = "actor";
    private const string SharedPartition = "shared";
    /// <summary>
    /// Distinct actor roles carried by this key, first-seen order. This is what the key asserts
    /// about its Actor, not a verified fact.
    /// </summary>
    public IReadOnlyList<string> ActorRoles => Kind == CallerKind.Pat
        ? Scopes.Select(ActorRoleOf).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
        : [];

    /// <summary>
    /// The declared role in an <c>actor:&lt;role&gt;</c> or <c>partition:actor:&lt;role&gt;</c> scope, or null.
    /// </summary>
    public static string? ActorRoleOf(string scope)
    {
        var parts = scope.Trim().Split(':', 3);
        if (parts.Length == 2) parts = ["*", parts[0], parts[1]];
        if (parts.Length != 3 || !string.Equals(parts[1].Trim(), ActorService, StringComparison.Ordinal))
            return null;
        var role = parts[2].Trim();
        return role.Length > 0 ? role : null;
    }

    /// <summary>
    /// The single partition a scope is placed in, or null if it is not a <c>partition:service:action</c> scope.
    /// <c>*</c> and <c>shared</c> both mean every partition and so give null.
    /// </summary>
    public static string? ProjectOf(string scope)
    {
        var parts = scope.Trim().Split(':');
        if (parts.Length != 3) return null;
        var project = parts[0].Trim().ToLowerInvariant();
        return project.Length > 0 && project is not ("*" or SharedPartition) ? project : null;
    }

    /// <summary>
    /// Stored value is a JSON string array; the fallback reads space-, comma- or semicolon-separated text.
    /// </summary>
    public static IReadOnlyList<string> ParseScopes(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return [];
        try
        {
            return JsonSerializer.Deserialize<string[]>(raw)?.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray()
                   ?? [];
        }
        catch (JsonException)
        {
            return raw.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }
}
