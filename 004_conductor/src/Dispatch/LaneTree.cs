using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// The orphan-tree sweep's per-tree inspection. A tree is removable whenever it
/// carries no blocker. Vocabulary codes (lane.orphan.blocker.*, .warning.*) live
/// beside this type.
/// </summary>
public sealed record OrphanLaneTree(
    string Path, string ClonePath, string AppKey, string Lane, string LaneBranch,
    bool Exists, string CurrentBranch, string Head, bool Locked, string Dirty,
    IReadOnlyList<string> Unaccepted, IReadOnlyList<string> Turns,
    IReadOnlyList<CodedPart> BlockerParts)
{
    public bool Removable => BlockerParts.Count == 0;

    /// <summary>The rendered blocker lines, in BlockerParts order. The vocabulary
    /// codes live in BlockerParts; this is their plain-text readout.</summary>
    public IReadOnlyList<string> Blockers => BlockerParts.Select(b => b.Text).ToList();
}

/// <summary>
/// One app's lane-tree inventory: its clones, every contained lane tree with its
/// blockers, and the holds per app key. <see cref="WarningParts"/> carries the
/// codes a sweep may still proceed past.
/// </summary>
public sealed record OrphanTreeInventory(
    string Project,
    IReadOnlyList<string> Clones,
    IReadOnlyList<OrphanLaneTree> Trees,
    IReadOnlyList<(string AppKey, HoldBranchState Reason)> Holds,
    IReadOnlyList<CodedPart> WarningParts)
{
    public IReadOnlyList<string> Warnings => WarningParts.Select(w => w.Text).ToList();
}

/// <summary>
/// The orphan-tree vocabulary the inventory renders as warning/blocker text.
/// <see cref="All"/> enumerates the codes this inventory can emit.
/// </summary>
public static class OrphanTreeCodes
{
    public const string NoClones = "lane.orphan.warning.no.clones";
    public const string SeatExists = "lane.orphan.blocker.seat.exists";
    public const string Locked = "lane.orphan.blocker.locked";
    public const string TurnsOpen = "lane.orphan.blocker.turns";
    public const string Dirty = "lane.orphan.blocker.dirty";
    public const string Unaccepted = "lane.orphan.blocker.unaccepted";
    public const string RemoveFailed = "lane.orphan.blocker.remove.failed";

    /// <summary>The subject segment for the per-turn gate.</summary>
    public const string TurnGateSubject = "turn.gate";

    /// <summary>Per-app summary warning slot.</summary>
    public const string WarningsSlot = "warnings";

    /// <summary>Per-app summary blockers slot.</summary>
    public const string BlockersSlot = "blockers";

    /// <summary>Every orphan-tree vocabulary code.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        NoClones, SeatExists, Locked, TurnsOpen, Dirty, Unaccepted, RemoveFailed,
    ];
}

/// <summary>
/// What a sweep removed and what it kept, per app.
/// </summary>
public sealed record OrphanTreeCleanup(
    string Project,
    IReadOnlyList<LaneTreeRemoval> Removed,
    IReadOnlyList<OrphanLaneTree> Kept,
    IReadOnlyList<CodedPart> WarningParts)
{
    public IReadOnlyList<string> Warnings => WarningParts.Select(w => w.Text).ToList();
}

/// <summary>
/// The lane-tree seat gate's inspected shape: the tree, its branch, and its measure.
/// </summary>
public sealed record LaneSeatTreeGate(LaneTree? Tree, string? Branch, LaneTreeMeasure Measure);
