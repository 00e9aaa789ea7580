/*
 * Normalises a turn intent to one of two fixed values, "do" or "verify", and rejects anything
 * else.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnIntent
{
    public const string Do = "do";
    public const string Verify = "verify";
    public static readonly IReadOnlyList<string> All = [Do, Verify];

    /// <summary>
    /// Input is trimmed and lowercased, so " Verify " gives "verify"; null or other text throws a
    /// rejection listing "do | verify".
    /// </summary>
    public static string Parse(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            Do => Do,
            Verify => Verify,
            _ => throw ConductorException.Rejected("turn.intent.invalid",
                ConductorMessages.Text("turn.intent.invalid",
                    ("value", value), ("allowed", string.Join(" | ", All))))
        };
}
