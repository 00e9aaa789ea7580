/*
 * Labels a pending item by its owner and falls back to "atanmamis" when it has none. Order places
 * the unassigned label last.
 */
using PriroTec.Conductor.Pending;

namespace PriroTec.Conductor.Work;

// Bekleyen kaydin sahip etiketi; sahipsiz kayit "atanmamis" sayilir.
public static class WorkPendingOwner
{
    public const string Unassigned = "atanmamis";

    public static readonly IReadOnlyList<string> Order =
        [PendingOwners.Operator, PendingOwners.ReviewIdentity, PendingOwners.Sweep, Unassigned];

    public static string Of(PendingItem item) => item.Owner ?? Unassigned;
}
