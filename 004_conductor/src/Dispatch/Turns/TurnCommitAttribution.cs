using System.Text.Json.Nodes;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>Точная атрибуция автора Claude Code (<c>attribution.commit</c>;
/// иначе Claude Code ставит дефолт <c>🤖 Generated with [Claude Code]</c>).</summary>
public static class TurnCommitAttribution
{
    public const string AttributionKey = "attribution";
    public const string CommitKey = "commit";
    public const string KeyPath = $"{AttributionKey}.{CommitKey}";

    /// <summary>Ставит атрибуцию в ключ <c>attribution.commit</c> файла
    /// локальных настроек воркспейса. Идемпотентно: если ключ уже равен,
    /// ничего не меняется и сообщений нет.</summary>
    public static IReadOnlyList<string> Apply(string worktreePath, string attribution)
    {
        return TurnSettingsFile.Update(worktreePath, (root, _) => Apply(root, attribution));
    }

    /// <summary>Семантика ключа <c>attribution.commit</c> над корнем файла:
    /// <c>attribution</c> — ОБЪЕКТ, посторонние ключи кроме <c>commit</c> сохраняются;
    /// отсутствующий или не-объектный <c>attribution</c> заменяется новым объектом.</summary>
    private static (bool Modified, IReadOnlyList<string> Result) Apply(JsonObject root, string attribution)
    {
        var current = root[AttributionKey]
            is JsonObject attribObj
            && attribObj[CommitKey] is JsonValue existing
            && existing.TryGetValue<string>(out var str)
                ? str
                : null;
        if (string.Equals(current, attribution, StringComparison.Ordinal)) return (false, []);

        if (!(root[AttributionKey] is JsonObject sh))
        {
            // Missing / scalar / array → replace with a fresh object, preserving no siblings.
            sh = new JsonObject();
            root[AttributionKey] = sh;
        }

        sh[CommitKey] = attribution;
        var settingsPath = ".claude/settings.local.json";
        return (true, [attribution.Length == 0
            ? ConductorMessages.Text("turn.refreshed.commit.attribution#empty", ("settings", settingsPath), ("key", KeyPath))
            : ConductorMessages.Text("turn.refreshed.commit.attribution#written", ("settings", settingsPath), ("key", KeyPath), ("value", attribution))]);
    }
}
