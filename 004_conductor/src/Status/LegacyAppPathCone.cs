using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PriroTec.Conductor.Dispatch.Paths;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Surface for the legacy top-level app path. If the recorded directory lies under the
/// clone and its cone covers at least one of the given files, the repo-relative cone is
/// returned; otherwise nothing is returned.
/// </summary>
public static class LegacyAppPathCone
{
    /// <returns>the repo-relative cone (e.g. <c>"backend/dashboard"</c>), or <c>null</c>
    /// when there is nothing to surface
    /// (key missing/empty, outside clone, equals clone, escape/rooted, covers no file)</returns>
    public static string? Resolve(
        IReadOnlyDictionary<string, string> recorded, string key, string clonePath, IReadOnlyList<string>? files)
    {
        if (!recorded.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw)) return null;
        var relative = RepoPaths.Relative(Path.GetRelativePath(Path.GetFullPath(clonePath), Path.GetFullPath(raw)));
        if (relative is "" or ".") return null;
        // a path on another drive comes back rooted
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)) return null;
        // files absent or none of them inside the cone: surface nothing
        if (files is null || !files.Any(f => RepoPaths.Covers(relative, f))) return null;
        return relative;
    }
}
