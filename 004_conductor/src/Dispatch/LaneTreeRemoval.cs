/*
 * Outcome record for removing or cleaning a lane's worktree: the tree, its branch, and the key
 * revocation.
 */
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch;

/// <summary>Lane root removal/clean lifecycle result.</summary>
public sealed record LaneTreeRemoval(
    string Path,
    bool TreeRemoved,
    string? Branch,
    bool BranchDeleted,
    CodedText? BranchKeptText,
    string? OtherBranch,
    KeyRevocation Key)
{
    /// <summary>
    /// This is null whenever no kept-branch text was recorded.
    /// </summary>
    public string? BranchKept => BranchKeptText?.Text;
}
