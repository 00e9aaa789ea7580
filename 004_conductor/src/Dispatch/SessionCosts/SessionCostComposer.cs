using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.SessionCosts;

/// <summary>Where one Claude session's cost landed, and why.</summary>
public sealed record SessionCostAttribution(string? Project, string? UnscopedReason, bool FolderRule = true)
{
    /// <summary>A session resolved to a project.</summary>
    /// <param name="project">The project alias the folder is configured under, exactly as configured.</param>
    /// <returns>The resolved project.</returns>
    public static SessionCostAttribution Of(string project) => new(project, null);

    /// <summary>No project could be resolved for this session.</summary>
    /// <param name="reason">Why: <c>no-cwd</c>, <c>unregistered-path</c>, <c>multi-project-folder</c>, <c>multi-project-coordinator</c>.</param>
    /// <returns>An unscoped session.</returns>
    public static SessionCostAttribution Unscoped(string reason) => new(null, reason);
}

/// <summary>Decides which project a session's cost lands on, and composes the session from its transcript files.</summary>
public static class SessionCostComposer
{
    /// <summary>Marker for a project that no work folder is bound to.</summary>
    public const string NotFolderBound = "-";

    /// <summary>Which project this session's cost lands on. The projects a coordinator session dispatched work in take precedence over its working folder.</summary>
    /// <param name="cwd">The directory the session's claude process ran from.</param>
    /// <param name="coordinatorProjects">Every project this session dispatched work in. With more than one distinct project, no single project can be this session's own, and the cost is unscoped outright rather than assigned to whichever project the process happened to start under.</param>
    /// <param name="folders">The configured work folders.</param>
    /// <returns>The session's own project, or the reason none could be resolved.</returns>
    public static SessionCostAttribution Attribute(
        string? cwd,
        IReadOnlySet<string>? coordinatorProjects,
        IEnumerable<WorkFolder> folders)
    {
        if (coordinatorProjects is { Count: > 1 })
            return SessionCostAttribution.Unscoped("multi-project-coordinator") with { FolderRule = false };

        if (coordinatorProjects is { Count: 1 })
            return SessionCostAttribution.Of(coordinatorProjects.First()) with { FolderRule = false };

        return FolderAttribution(cwd, folders);
    }

    /// <summary>A stable hash of the configured folders, for invalidating persisted attribution when the folder configuration changes.</summary>
    /// <param name="folders">The configured work folders.</param>
    /// <returns>The folder set's fingerprint.</returns>
    public static string FolderFingerprint(IEnumerable<WorkFolder> folders)
    {
        var entries = folders
            .Where(f => !f.IsDesktop)
            .Select(f => $"{Normalize(f.Path).ToLowerInvariant()}={string.Join(",", f.Projects.Order(StringComparer.Ordinal))}")
            .Order(StringComparer.Ordinal);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", entries)))).Substring(0, 16);
    }

    /// <summary>The folder rule alone, for one session: the deepest folder containing <paramref name="cwd"/>, configured to one project. A folder shared by several projects, an unbound folder, and no folder found each leave an unscoped session, and each saying why.</summary>
    /// <param name="cwd">The directory the session's claude process ran from.</param>
    /// <param name="folders">The configured work folders.</param>
    public static SessionCostAttribution FolderAttribution(string? cwd, IEnumerable<WorkFolder> folders)
    {
        if (string.IsNullOrWhiteSpace(cwd))
            return SessionCostAttribution.Unscoped("no-cwd");

        var path = Normalize(cwd);
        var best = folders
            .Where(f => !f.IsDesktop)
            .Select(f => (Folder: f, Key: Normalize(f.Path)))
            .Where(f => f.Key.Length > 0 && (
                string.Equals(path, f.Key, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(f.Key + "/", StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(f => f.Key.Length)
            .Select(f => f.Folder)
            .FirstOrDefault();

        if (best is null)
            return SessionCostAttribution.Unscoped("unregistered-path");

        return best.Projects is [var project]
            ? SessionCostAttribution.Of(project)
            : SessionCostAttribution.Unscoped("multi-project-folder");
    }

    /// <summary>The project a session's working directory resolves to, or null when none can be resolved. Drops <see cref="FolderAttribution"/>'s reason.</summary>
    /// <param name="cwd">The directory the session's claude process ran from.</param>
    /// <param name="folders">The configured work folders.</param>
    public static string? ProjectOf(string? cwd, IEnumerable<WorkFolder> folders) => FolderAttribution(cwd, folders).Project;

    /// <summary>Builds one aggregate model-session from the transcript files that belong to it: usage spread across a session's files is summed per day, source and model.</summary>
    /// <param name="sessionId">Opaque; echoed back into the composed session.</param>
    /// <param name="files">The session's transcript files. Only 'main' and 'subagent' files contribute usage.</param>
    /// <param name="turnsDriven">How many turns this session is recorded as having driven. Zero and the session is 'other'.</param>
    /// <returns><c>null</c> for a session with no usage at all; the composed session otherwise.</returns>
    public static SessionCostSessionPayload? Compose(string sessionId, IReadOnlyList<SessionTranscriptState> files, int turnsDriven)
    {
        var sources = new[] { "main", "subagent" };
        var byKey = new Dictionary<(string Day, string Source, string Model), TurnDayModelUsage>();
        foreach (var file in files.Where(f => sources.Contains(f.Kind, StringComparer.Ordinal)))
        {
            foreach (var u in file.Usage)
            {
                if (u.Day is null) continue;
                var key = (u.Day, file.Kind, u.Model);
                byKey[key] = byKey.TryGetValue(key, out var existing)
                    ? existing with
                    {
                        InputTokens = Add(existing.InputTokens, u.InputTokens),
                        OutputTokens = Add(existing.OutputTokens, u.OutputTokens),
                        CacheWrite1h = Add(existing.CacheWrite1h, u.CacheWrite1h),
                        CacheWrite5m = Add(existing.CacheWrite5m, u.CacheWrite5m),
                        CacheRead = Add(existing.CacheRead, u.CacheRead),
                        MessageCount = existing.MessageCount + u.MessageCount,
                    }
                    : u;
            }
        }

        var rows = byKey.Where(p => p.Value.MessageCount > 0)
            .OrderBy(p => p.Key.Day, StringComparer.Ordinal)
            .ThenBy(p => Array.IndexOf(sources, p.Key.Source))
            .ThenBy(p => p.Key.Model, StringComparer.Ordinal)
            .Select(p => new SessionCostRowPayload(
                p.Key.Day, p.Key.Source, p.Key.Model,
                p.Value.InputTokens, p.Value.OutputTokens, p.Value.CacheWrite1h, p.Value.CacheWrite5m, p.Value.CacheRead, p.Value.MessageCount))
            .ToList();
        if (rows.Count == 0)
            return null;

        var from = files.Select(f => f.FirstActivityAt).Where(t => t.HasValue).Min() ?? files.Min(f => f.ModifiedAt);
        var to = files.Select(f => f.LastActivityAt).Where(t => t.HasValue).Max() ?? files.Max(f => f.ModifiedAt);
        if (to < from)
            to = from;
        var origin = turnsDriven > 0 ? "coordinator" : "other";
        return new SessionCostSessionPayload(sessionId, origin, Math.Max(0, turnsDriven), from.UtcDateTime, to.UtcDateTime, rows);
    }

    private static long? Add(long? a, long? b) => a is null ? b : b is null ? a : a.Value + b.Value;

    /// <summary>A path with its separators unified and a trailing separator removed, for prefix comparison. <c>\\wsl.localhost\\</c>'s leading <c>//</c> survives.</summary>
    private static string Normalize(string path)
    {
        var p = path.Trim().Replace('\\', '/').TrimEnd('/');
        // /mnt/c/x and c:/x are one folder.
        return p.Length >= 6 && p.StartsWith("/mnt/", StringComparison.Ordinal) && char.IsAsciiLetter(p[5]) && (p.Length == 6 || p[6] == '/')
            ? $"{p[5]}:{p[6..]}"
            : p;
    }
}
