namespace PriroTec.Conductor.Dispatch.SessionCosts;

/// <summary>
/// Outcome sentinels written into <c>SentStatus</c> for sessions sent without a project.
/// The link reasons follow the <c>"unscoped-"</c> prefix.
/// </summary>
public static class SessionCostOutcomes
{
    public const string Excluded = "excluded";
    public const string Withdrawn = "withdrawn";
    public const string Empty = "empty";
    public const string UnscopedPrefix = "unscoped-";

    /// <summary>The sentinel for a link that couldn't give the session a project.</summary>
    public static string Unscoped(string reason) => UnscopedPrefix + reason;
}

/// <summary>
/// The reasons a session couldn't be given a project, written after the
/// <c>"unscoped-"</c> prefix of its <c>SentStatus</c>.
/// </summary>
public static class SessionCostUnscopedReasons
{
    /// <summary>More than one project is active under the folder.</summary>
    public const string MultiProjectFolder = "multi-project-folder";

    /// <summary>A folder that was never registered.</summary>
    public const string UnregisteredPath = "unregistered-path";

    /// <summary>A parseable transcript that never recorded a working directory.</summary>
    public const string NoCwd = "no-cwd";

    public const string MultiProjectCoordinator = "multi-project-coordinator";

    /// <summary>Every reason; the status counts start from these.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        MultiProjectFolder, UnregisteredPath, NoCwd, MultiProjectCoordinator,
    ];
}

public sealed record SessionCostParkedRoute(
    string Route,
    string Error,
    DateTimeOffset ParkedAt,
    int Deferred);
