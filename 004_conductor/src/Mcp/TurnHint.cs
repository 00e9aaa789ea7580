using System.Runtime.CompilerServices;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Mcp;

/// <summary>
/// Поворот ответа MCP-tool: текст из каталога сообщений ConductorMessages со вставленными значениями.
/// Поворот, чьё условие ложно, не участвует; Compose пустого набора — null.
/// </summary>
public sealed class TurnHint
{
    private TurnHint(string body) => Body = body;

    /// <summary>Собранный текст поворота: каталог со вставленными значениями.</summary>
    public string Body { get; }

    /// <summary>Условие поворота: When(состояние) несёт ключ с аргументами, иначе молчит.</summary>
    public static TurnHintCondition When(bool condition) => new(condition);

    /// <summary>Тексты непустых поворотов по порядку; если их нет — null.</summary>
    public static IReadOnlyList<string>? Compose(params TurnHint?[] hints)
    {
        var collected = hints.Where(static hint => hint is not null).Select(static hint => hint!.Body).ToList();
        return collected.Count > 0 ? collected : null;
    }

    /// <summary>Поворот по ключу каталога с именованными значениями.</summary>
    internal static TurnHint FromCatalog(string key, ReadOnlySpan<(string, object?)> arguments) =>
        new(ConductorMessages.Text(key, arguments));
}

/// <summary>
/// Условие из <see cref="TurnHint.When"/>: Text даёт поворот по ключу каталога, если условие истинно,
/// иначе null.
/// </summary>
public readonly struct TurnHintCondition
{
    private readonly bool holds;

    internal TurnHintCondition(bool holds) => this.holds = holds;

    public TurnHint? Text(string key, params ReadOnlySpan<(string, object?)> arguments)
    {
        if (!this.holds)
        {
            return null;
        }

        return TurnHint.FromCatalog(key, arguments);
    }
}
