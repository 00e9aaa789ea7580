using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Report of a cross-turn scan of the durable streams for permission refusals.
/// </summary>
public sealed record TurnPermissionDenialReport(int TurnsScanned,
    IReadOnlyList<string> Unreadable, int DenialCount,
    IReadOnlyList<TurnPermissionDenialItem> Items, IReadOnlyList<string> Notes)
{
    public IReadOnlyList<CodedPart> NoteParts { get; init; } = Array.Empty<CodedPart>();
}
