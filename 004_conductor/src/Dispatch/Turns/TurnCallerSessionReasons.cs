/*
 * Reason codes from measuring a caller's session: no context, a caller that is not on loopback,
 * the platform, an unresolved socket, or a session file that is missing or unreadable.
 */
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Pat;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnCallerSessionReasons
{
    public const string ContextAbsent = "context.absent";
    public const string NotLoopback = "not.loopback";
    public const string Platform = "platform";
    public const string SocketUnresolved = "socket.unresolved";
    public const string SessionFileMissing = "session.file.missing";
    public const string SessionFileUnreadable = "session.file.unreadable";
}
