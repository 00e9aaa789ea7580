/*
 * Defines the two codes that tag messages for removed API servers and a removed runtime file, and
 * lists both in All.
 */
using System.Collections.Generic;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnLaneSurfaceCodes
{
    public const string ServersRemoved = "turn.lane.surface.servers.removed";
    public const string RuntimeRemoved = "turn.lane.surface.runtime.removed";

    public static readonly IReadOnlyList<string> All =
    [
        ServersRemoved,
        RuntimeRemoved,
    ];
}
