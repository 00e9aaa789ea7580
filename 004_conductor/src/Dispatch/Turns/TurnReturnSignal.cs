namespace PriroTec.Conductor.Dispatch.Turns;

// The reverse-leg terminal-signal vocabulary and wire records: a turn's own reverse-leg
// outcome is either finished or blocked.
public static class TurnReturnSignalKind
{
    public const string Finished = "finished";
    public const string Blocked = "blocked";

    public static readonly IReadOnlyList<string> All = [Finished, Blocked];

    /// <summary>The canonical wire spelling for a kind, or null when unrecognized.</summary>
    public static string? Normalize(string? kind)
    {
        var normalized = (kind ?? "").Trim().ToLowerInvariant();
        return All.Contains(normalized) ? normalized : null;
    }
}

// One recorded reverse-leg terminal signal: the signaling caller's turn key and, when read,
// the read time and reader.
public sealed record TurnReturnSignal(
    long Id,
    string DispatchId,
    string Kind,
    DateTimeOffset SignaledAt,
    string? KeyId,
    DateTimeOffset? ReadAt = null,
    string? ReadBy = null);
