using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>Отчёт <c>turn revive --json</c>/<c>turn refresh --json</c>.
/// Когда revive перевоевал live turn (restart pass после перехвата) — несёт
/// новый live turn, чтобы агент сразу ждал по нему <c>turn wait</c>; данные
/// старого мёртвого окна этим больше не затираются.</summary>
public sealed record ReviveTurnReport(
    string TurnId,
    string SessionId,
    string Cwd,
    double IdentityAgeHours,
    string Message,
    IReadOnlyList<string> Warnings,
    string? DispatchId = null,
    string? KeyId = null,
    string? PreviousKeyId = null,
    IReadOnlyList<string>? Refreshed = null,
    string? Delivery = null,
    string? MessageSource = null,
    TurnWaitCommand? WaitCommand = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? Hints = null);
