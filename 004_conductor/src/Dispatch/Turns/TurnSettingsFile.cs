using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The one operation for a worktree's settings file: parse when present, apply a named change,
/// and publish atomically. Every publisher shares the path's lease so a skill
/// pin cannot interleave its enablement snapshot with a status hook's append.
/// </summary>
public static class TurnSettingsFile
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Applies <paramref name="change" /> to the parsed (or fresh) settings object for one
    /// worktree and publishes it atomically. The change reports whether the file must be
    /// written — idempotent when already in the required state — and the caller's governed value.
    /// </summary>
    public static T Update<T>(string worktreePath, Func<JsonObject, bool, (bool Changed, T Value)> change)
    {
        var path = TurnEnvironment.SettingsPath(worktreePath);
        lock (Gates.GetOrAdd(Path.GetFullPath(path), _ => new object()))
        {
            var exists = File.Exists(path);
            var root = exists
                ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject()
                : new JsonObject();
            var (changed, value) = change(root, exists);
            if (changed)
            {
                AtomicFile.WriteAllText(path, root.ToJsonString(Indented));
            }

            return value;
        }
    }
}
