namespace PriroTec.Conductor.Pending;

/// <summary>Bir yoklama turunun sonucu; atlanan turda <see cref="Skipped"/> nedeni tasir.</summary>
public sealed record PendingPollResult(string? Skipped, IReadOnlyList<PendingView> Views, PendingNotice? Notice)
{
    public static PendingPollResult Skip(string reason) => new(reason, Array.Empty<PendingView>(), null);
}
