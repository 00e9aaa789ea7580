/*
 * Syncs the local backend env keys in the lane settings file. Keys with a value are written and
 * keys without one are removed. The return is a message line naming the changed keys, or nothing
 * when the file already matched.
 */
using System.Text.Json.Nodes;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

// Yerel arka ucun env anahtarlari lane'in settings dosyasinin "env" nesnesine yazilir;
// frontier profilde (deger yok) ayni anahtarlar silinir. Diger env anahtarlarina dokunulmaz.
public static class TurnBackendEnv
{
    public const string EnvKey = "env";

    public static readonly IReadOnlyList<string> Keys =
        ["ANTHROPIC_BASE_URL", "ANTHROPIC_AUTH_TOKEN", "CLAUDE_CODE_MAX_CONTEXT_TOKENS", "CLAUDE_CODE_MAX_OUTPUT_TOKENS"];

    public static IReadOnlyList<string> Apply(string worktreePath, IReadOnlyDictionary<string, string>? values) =>
        TurnSettingsFile.Update<IReadOnlyList<string>>(worktreePath, (root, _) =>
        {
            var env = root[EnvKey] as JsonObject ?? new JsonObject();
            // A key counts as changed only when its stored string differs from the wanted value;
            // with values null, every key present in env counts, and absent ones do not.
            var changed = Keys.Where(key => (env[key] as JsonValue)?.ToString() != values?.GetValueOrDefault(key)).ToList();
            // False with an empty list reports that nothing differed.
            if (changed.Count == 0) return (false, []);
            foreach (var key in changed)
            {
                if (values?.GetValueOrDefault(key) is { } value) env[key] = value;
                else env.Remove(key);
            }
            // Reassigning covers an env object that was created fresh above.
            root[EnvKey] = env;
            return (true, [ConductorMessages.Text("turn.refreshed.backend.env",
                ("settings", ".claude/settings.local.json"), ("keys", string.Join(", ", changed)))]);
        });
}
