using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// What the operator asks of the occupancy table. The default hides lanes that are both empty and
/// calm: nothing held and no recent use. Every other lane stays on screen, because each of those is
/// something a human plausibly still has to make sense of.
/// </summary>
public static class LaneOccupancyFilter
{
    public const string Open = "acik";
    public const string Occupied = "dolu";
    public const string Locked = "kilitli";
    public const string Empty = "bos";
    public const string All = "tumu";

    /// <summary>How far back a lane still counts as in use when nothing is held right now.</summary>
    public static readonly TimeSpan RecentWindow = TimeSpan.FromHours(24);

    /// <exception cref="ConductorException"><c>lanes.occupancy.filter.invalid</c></exception>
    public static string Parse(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "" => Open,
        Open or Occupied or Locked or Empty or All => value!.Trim().ToLowerInvariant(),
        _ => throw ConductorException.Rejected(
            "lanes.occupancy.filter.invalid",
            ConductorMessages.Text("lanes.occupancy.filter.invalid", ("value", value), ("valid", string.Join(", ", Open, Occupied, Locked, Empty, All)), ("default", Open)))
    };

    public static bool Matches(string filter, LaneOccupancyRow row, DateTimeOffset now) => filter switch
    {
        Occupied => row.Holders.Count > 0 && row.Status != Locked,
        Locked => row.Status == Locked,
        Empty => row.Holders.Count == 0,
        All => true,
        _ => row.Holders.Count > 0 || row.LastUsedAt is { } usedAt && usedAt >= now - RecentWindow
    };
}
