namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>
/// The phase terminal statuses: <c>done</c> and the abandoned endings
/// <c>cancelled</c>/<c>N/A</c>.
/// </summary>
public static class PhaseTerminalStatuses
{
    /// <summary>The phase finished its work.</summary>
    public const string Done = "done";

    /// <summary>The abandoned endings — work stopped without doing it.</summary>
    public static readonly IReadOnlyList<string> Abandoned = ["cancelled", "N/A"];

    /// <summary>All terminal statuses.</summary>
    public static readonly IReadOnlyList<string> All = [Done, .. Abandoned];

    /// <summary>True for a status a phase can end in (whitespace-trimmed, case-insensitive).</summary>
    public static bool IsTerminal(string? status) => In(All, status);

    /// <summary>True for the abandoned endings (<c>cancelled</c>, <c>N/A</c>).</summary>
    public static bool IsAbandoned(string? status) => In(Abandoned, status);

    private static bool In(IReadOnlyList<string> set, string? status)
    {
        var trimmed = status?.Trim();
        return trimmed is { Length: > 0 } && set.Contains(trimmed, StringComparer.OrdinalIgnoreCase);
    }
}
