namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Mints and recognises the opaque, prefixed operator turn-id handle
/// (ADR-STE-D8). The prefixed form makes a stale bare integer a hard
/// identifier-kind error rather than a silent wrong-turn resolution, and
/// distinguishes a turn handle from the still-live agent-run handle /
/// residue id that may be pasted into the same field.
/// </summary>
public static class TurnDispatchId
{
    public const string Prefix = "dt-";

    public static string Mint() => $"{Prefix}{Guid.NewGuid():d}";

    public static bool Looks(string? id)
        => id is not null && id.StartsWith(Prefix, StringComparison.Ordinal);
}
