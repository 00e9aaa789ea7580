using System.Text.Json.Serialization;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>Локальный peer: имя, вид, адресат, жив ли хост и, если известны,
/// сессия и рабочий каталог.</summary>
public sealed record TurnPeer(
    string Name,
    string Kind,
    string Target,
    bool HostAlive,
    string? SessionId = null,
    string? Cwd = null);

/// <summary>Вердикт проверки адресата <c>turn send --to coordinator</c>:
/// <c>Target</c> — адресат, <c>Evidence</c> — подтверждение,
/// <c>Failure</c> — отказ (null при успехе).</summary>
public sealed record CoordinatorTargetVerdict(string Target, string Evidence, ConductorError? Failure)
{
    public bool Ok => Failure is null;
}

/// <summary>Вердикт присутствия coordinator'а: <c>Evidence</c> — подтверждение,
/// <c>Failure</c> — отказ (null при успехе), <c>Warning</c> — предупреждение,
/// <c>CoordinatorSessionId</c> — сессия найденного coordinator'а, если есть.</summary>
public sealed record CoordinatorPresenceVerdict(
    string Evidence, ConductorError? Failure, string Warning,
    string? CoordinatorSessionId = null)
{
    public bool Ok => Failure is null;
}
