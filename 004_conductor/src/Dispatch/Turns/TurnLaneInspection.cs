/*
 * Defines TurnLaneBuildRead: a lane's build was read, was unread, or went unmeasured.
 */
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnLaneBuildRead
{
    public const string Read = "read";
    public const string Unread = "unread";
    public const string Unmeasured = "unmeasured";
}
