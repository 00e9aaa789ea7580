using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Commits;
using PriroTec.Conductor.Dispatch.Issues;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Forge;
using PriroTec.Conductor.Messages;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch;

/// <summary>Creates and prepares a dispatch's isolated git worktree.</summary>
public sealed partial class WorktreeProvisioner
{
    /// <summary>Materialises the worktree at <paramref name="path"/> on <paramref name="branch"/> and stamps its identity for <paramref name="role"/>. <paramref name="scope"/> is the phase scope path; <paramref name="area"/> the phase ownership area.</summary>
    public async Task<WorktreeInfo> ProvisionAsync(string repoPath, string path, string branch, string? baseSha, string role, string scope, PhaseArea? area, CancellationToken cancellationToken)
    {
        WorktreeInfo baseInfo = await ProvisionCoreAsync(repoPath, path, branch, baseSha, scope, area, cancellationToken);

        return baseInfo with { Identity = await EnsureIdentityAsync(baseInfo.Path, role, cancellationToken) };
    }

    /// <summary>Narrows a freshly provisioned worktree to the cone resolved for the turn's scope and area; when the cone is absent, a stale sparse checkout is disabled instead and its note returned.</summary>
    async Task<string?> ApplyScopeToFreshWorktreeAsync(string worktreePath, string scope, PhaseArea? area, CancellationToken cancellationToken)
    {
        string scopesPath = Path.Combine(worktreePath, layout.Value.Worktree.ScopesFile);
        ConeResolution cone = ResolveCone(new WorktreeScopesFile(scopesPath, null), scopesPath, scope, area);
        if (cone.StampMissing)
        {
            throw ConductorException.Rejected(
                "turn.phase.area.stamp.missing",
                ConductorMessages.Text("worktree.sparse.stamp.missing", [("absence", cone.Absence)]));
        }

        if (cone.Absence is { } absence)
        {
            return await DisableStaleSparseAsync(worktreePath, absence, cancellationToken);
        }

        ProcessResult initResult = await git.RunAsync("git", ["sparse-checkout", "init", "--cone"], worktreePath, cancellationToken: cancellationToken);
        if (!initResult.Success)
        {
            throw ConductorException.Instrument(
                "worktree.sparse.failed",
                ConductorMessages.Text("worktree.sparse.failed#init", [("exitCode", initResult.ExitCode), ("path", worktreePath), ("stderr", initResult.Stderr.Trim())]),
                null,
                SparseStep("init", initResult, worktreePath));
        }

        string[] setArgs = ["sparse-checkout", "set", .. cone.Paths];
        ProcessResult setResult = await git.RunAsync("git", setArgs, worktreePath, cancellationToken: cancellationToken);
        if (!setResult.Success)
        {
            throw ConductorException.Instrument(
                "worktree.sparse.failed",
                ConductorMessages.Text("worktree.sparse.failed#set", [("exitCode", setResult.ExitCode), ("path", worktreePath), ("stderr", setResult.Stderr.Trim())]),
                null,
                SparseStep("set", setResult, worktreePath));
        }

        return null;
    }

    /// <summary>Turns sparse-checkout off for a stale cone. Returns null when the worktree is not sparse, otherwise a note carrying <paramref name="reason"/>.</summary>
    async Task<string?> DisableStaleSparseAsync(string worktreePath, string reason, CancellationToken cancellationToken)
    {
        if (!await IsSparseAsync(worktreePath, cancellationToken))
        {
            return null;
        }

        ProcessResult disableResult = await git.RunAsync("git", ["sparse-checkout", "disable"], worktreePath, cancellationToken: cancellationToken);
        if (!disableResult.Success)
        {
            throw ConductorException.Instrument(
                "worktree.sparse.failed",
                ConductorMessages.Text("worktree.sparse.failed#disable", [("exitCode", disableResult.ExitCode), ("path", worktreePath), ("stderr", disableResult.Stderr.Trim())]),
                null,
                SparseStep("disable", disableResult, worktreePath));
        }

        return ConductorMessages.Text("worktree.sparse.disabled", [("reason", reason)]);
    }

    /// <summary>Fast-forwards the worktree to the repository's current <c>HEAD</c> with <c>git merge --ff-only</c>. A fast-forward that cannot apply is returned as a warning, never a failure; null on success.</summary>
    async Task<string?> FastForwardFreshWorktreeAsync(string repoPath, string worktreePath, CancellationToken ct)
    {
        ProcessResult head = await git.RunAsync("git", ["rev-parse", "HEAD"], repoPath, cancellationToken: ct);
        string headSha = head.Stdout.Trim();
        if (!head.Success || headSha.Length == 0)
        {
            return ConductorMessages.Text("worktree.sync.skipped#head.unreadable", [("repo", repoPath), ("stderr", head.Stderr.Trim())]);
        }
        ProcessResult ff = await git.RunAsync("git", ["merge", "--ff-only", headSha], worktreePath, cancellationToken: ct);
        if (ff.Success) return null;
        string detail = ff.Stderr.Trim();
        if (detail.Length == 0) detail = ff.Stdout.Trim();
        return ConductorMessages.Text("worktree.sync.skipped#ff", [("detail", detail)]);
    }

    /// <summary>Lists the conductor's hold branches; an unreadable listing adds a warning and yields none.</summary>
    public async Task<IReadOnlyList<HoldRef>> ListHoldsAsync(string worktreePath, List<string> warnings, CancellationToken ct)
    {
        ProcessResult r = await git.RunAsync("git",
            ["for-each-ref", "--format=%(refname:short) %(objectname)", "refs/heads/conductor/hold/"],
            worktreePath, cancellationToken: ct);
        if (!r.Success)
        {
            warnings.Add(ConductorMessages.Text("turn.warning.lane.base.holds.unread", [("exitCode", r.ExitCode)]));
            return [];
        }
        return r.Stdout
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split(' ', 2))
            .Where(parts => parts.Length == 2)
            .Select(parts => PhaseCommitOwner.ParseHold(parts[0]) is { } hold ? new HoldRef(hold, parts[1].Trim()) : null)
            .OfType<HoldRef>()
            .ToList();
    }
}
