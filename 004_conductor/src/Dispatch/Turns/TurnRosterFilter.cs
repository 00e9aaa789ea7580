/*
 * Parses a turn roster filter name and tests turns against it. Parse turns raw input into one of
 * the lowercase names in Values or throws a rejection. Matches expects that parsed name and checks
 * the turn's Standing against a fixed set, passing the attention case to TurnAttention.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnRosterFilter
{
    public const string All = "all";
    public const string Attention = "attention";
    public const string Running = "running";
    public const string Waiting = "waiting";
    public const string Cooled = "cooled";

    public static readonly IReadOnlyList<string> Values = [All, Attention, Running, Waiting, Cooled];

    private static readonly HashSet<string> WaitingStandings = new()
    {
        "awaiting-coordinator", "awaiting-local-prompt", "awaiting-input",
    };
    private static readonly HashSet<string> RunningStandings = new() { "running", "awaiting-build", "awaiting-birth" };

    /// <summary>
    /// Null, empty or whitespace input gives All, and "  Running " becomes "running"; an unknown
    /// value throws, and the message carries the original untrimmed input.
    /// </summary>
    public static string Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return All;
        var normalized = value.Trim().ToLowerInvariant();
        return Values.Contains(normalized)
            ? normalized
            : throw ConductorException.Rejected(
                "turn.roster.filter.invalid",
                ConductorMessages.Text(
                    "turn.roster.filter.invalid",
                    ("value", value),
                    ("allowed", string.Join(" | ", Values)),
                    ("all", All)));
    }

    /// <summary>
    /// Comparisons are case-sensitive, so pass the result of Parse. All, like any unrecognized
    /// string, matches every turn.
    /// </summary>
    public static bool Matches(TurnView turn, string filter) => filter switch
    {
        Attention => TurnAttention.IsAttention(turn),
        Running => RunningStandings.Contains(turn.Standing),
        Waiting => WaitingStandings.Contains(turn.Standing),
        Cooled => turn.Standing == Cooled,
        _ => true,
    };
}

public static class TurnAttention
{
    public static bool IsAttention(TurnView turn)
    {
        // A turn is idle or awaiting a local prompt, or its host is alive while the coordinator
        // liveness equals that exact string.
        return turn.Standing is "idle" or "awaiting-local-prompt"
            || (turn.HostAlive && turn.CoordinatorLiveness == "defterde-yok");
    }
}
