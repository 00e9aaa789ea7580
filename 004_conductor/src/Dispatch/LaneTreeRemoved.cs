using System.Collections.Generic;

namespace PriroTec.Conductor.Dispatch;

public sealed record LaneTreeRemoved(
    bool TreeRemoved,
    bool BranchDeleted,
    PriroTec.Conductor.Errors.CodedText BranchKeptText)
{
    /// <summary>Plain text; encoding it is the caller's presentation job.</summary>
    public string? BranchKept => BranchKeptText?.Text;
}

/// <summary>
/// Lane-removal warning codes, kept in one place so a rename breaks compilation
/// instead of leaving a caller on a stale string.
/// </summary>
public static class LaneRemovalCodes
{
    /// <summary>The branch tip differs from every accepted tip — the only copy of that work.</summary>
    public const string BranchKept = "lane.delete.branch.kept";

    /// <summary>
    /// The worktree is on a scratch branch and this register has no record of this
    /// path. Refused.
    /// </summary>
    public const string Untraced = "lane.delete.tree.untraced";

    /// <summary>
    /// The output-envelope slot the keep/refusal warnings ride on — `warnings`.
    /// </summary>
    public const string WarningsSlot = "warnings";

    /// <summary>
    /// Every lane-removal warning code the tool may emit.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [BranchKept, Untraced];
}
