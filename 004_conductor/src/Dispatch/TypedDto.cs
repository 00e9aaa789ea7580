namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// Outcome of one lane base provisioning step: the lines it produced and the warnings collected along the way.
/// </summary>
public sealed record LaneBaseResult(IReadOnlyList<string> Lines, IReadOnlyList<string> Warnings)
{
    public static readonly LaneBaseResult None = new(Array.Empty<string>(), Array.Empty<string>());
}

/// <summary>
/// What a lane is provisioned from: the task it serves, the phases that own its base, and either a lane
/// branch or a detached checkout.
/// </summary>
public sealed record LaneBaseRequest(
    string TaskRef,
    int TaskNumber,
    IReadOnlyList<LaneBaseOwner> Owners,
    string? LaneBranch = null,
    bool Detach = false)
{
    public static LaneBaseRequest Unowned(string label, string laneBranch) =>
        new(label, 0, Array.Empty<LaneBaseOwner>(), laneBranch, true);

    // Eski govdelerin okudugu adlar: hedef dal, istek adi ve hedef fazin kayitli commit'i.
    public string? TargetBranch => LaneBranch;
    public string RequestShortname => TaskRef;
    public string? RecordedHead => Owners.Count > 0 ? Owners[0].RecordedCommit : null;
    public string? ResumeWorktree { get; init; }
}

public sealed record LaneBaseOwner(int PhaseNumber, string RecordedCommit);

/// <summary>
/// A per-lane worktree folder and the state git reports for it.
/// </summary>
public sealed record LaneWorktreeEntry(
    string Path, string AppKey, string Lane, string? Head, string? Branch, bool Locked, bool Prunable);

/// <summary>
/// A hold branch, its tip, and whether it was accepted, if known.
/// </summary>
public sealed record HoldBranchState(string Branch, string Tip, bool? Accepted);
