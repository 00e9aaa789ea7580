/*
 * Brings a local branch up to the tip of origin when it can do so without merging or losing work.
 * The flow is: resolve the branch, confirm an origin remote exists, fetch its tip into the
 * tracking ref under a time limit, then count commits on each side. After that it either reports,
 * refuses, or fast-forwards. Every git call goes through the injected delegate, so the class holds
 * no state beyond that delegate and the fetch limit. ReadinessAsync runs MeasureAsync on the
 * current HEAD branch and maps the outcome to a readiness state.
 */
using System.Diagnostics;
using System.Globalization;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// 載体のブランチを <c>origin</c> の先端まで追わせる。
///
/// <para><c>git fetch</c> で <c>origin</c> の先端を追跡 ref に降ろし、
/// <c>git rev-list --left-right --count</c> で前後を数え、遅れているだけなら
/// <c>git merge --ff-only</c> で進める。分岐していたら諦め、濁っていたら触れない。
/// </para>
/// <para><b>鉄則：</b>ワークツリーを変えるのは <c>merge --ff-only</c> 1 手だけ。
/// <c>--ff-only</c> は worktree を書く前に打ち切るので、残っている作業は
/// そのまま残る。<c>git reset --hard</c> は決して実行しない。
/// </para>
/// </summary>
public sealed class OriginBranchSync
{
    /// <summary>
    /// Runs git with an argument list, a working directory, optional extra environment variables
    /// and a token. Every command in this class, including the writes, goes through it.
    /// </summary>
    private readonly Func<
        IReadOnlyList<string>,
        string,
        IReadOnlyDictionary<string, string>?,
        CancellationToken,
        Task<ProcessResult>> _git;

    /// <summary>
    /// Bounds only the origin fetch; the other git calls are limited solely by the caller's token.
    /// </summary>
    private readonly TimeSpan _fetchLimit;

    public OriginBranchSync(
        Func<IReadOnlyList<string>, string, IReadOnlyDictionary<string, string>?, CancellationToken, Task<ProcessResult>> git,
        TimeSpan fetchLimit)
    {
        _git = git;
        _fetchLimit = fetchLimit;
    }

    /// <summary>
    /// <paramref name="repoPath"/> のワークツリーで、<paramref name="branch"/>
    /// （null は現在の HEAD が指すブランチ）を <c>origin</c> の先端まで追わせる。
    /// </summary>
    public async Task<OriginSync> MeasureAsync(string repoPath, string? branch, CancellationToken ct)
    {
        // A null branch means whatever HEAD points at, so a detached HEAD cannot be measured.
        if (branch is null)
        {
            var head = await _git(new[] { "symbolic-ref", "-q", "--short", "HEAD" }, repoPath, null, ct);
            branch = head.Stdout.Trim();
            if (!head.Success || branch.Length == 0)
            {
                // With -q, symbolic-ref exits 1 when HEAD is not a symbolic ref (detached). Any
                // other failure, or empty output, is reported with its exit code and stderr.
                var reason = head.ExitCode == 1
                    ? ConductorMessages.Text("turn.warning.lane.base.origin.unmeasured#part.detached", ("path", repoPath))
                    : ConductorMessages.Text(
                        "turn.warning.lane.base.origin.unmeasured#part.branch.unread",
                        ("path", repoPath),
                        ("exitCode", head.ExitCode),
                        ("stderr", head.Stderr.Trim()));
                // No branch name could be read, so the result carries an empty branch.
                return Unmeasured(string.Empty, reason);
            }
        }

        var originUrl = await _git(new[] { "config", "--get", "remote.origin.url" }, repoPath, null, ct);
        // git config --get exits 1 when the key is absent, which is treated as a repository
        // without an origin rather than an error.
        if (originUrl.ExitCode == 1)
        {
            return new OriginSync(OriginSyncOutcome.NoRemote, branch, 0, 0, 0, null);
        }

        if (!originUrl.Success)
        {
            return Unmeasured(
                branch,
                ConductorMessages.Text(
                    "turn.warning.lane.base.origin.unmeasured#part.remote.unread",
                    ("path", repoPath),
                    ("exitCode", originUrl.ExitCode),
                    ("stderr", originUrl.Stderr.Trim())));
        }

        // origin の先端を追跡 ref に降ろす（origin 側は動かさない）。
        var remoteRef = "refs/remotes/origin/" + branch;
        var measureStopwatch = Stopwatch.StartNew();
        ProcessResult fetch;
        // The linked source lets either the caller's token or the fetch limit cancel the fetch.
        // The filter below tells the two apart, so a caller cancellation still propagates as an
        // exception.
        using (var fetchCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            fetchCts.CancelAfter(_fetchLimit);
            try
            {
                // The leading + force-updates the tracking ref even if origin was rewritten.
                // --no-tags keeps the fetch to this one ref, and GIT_TERMINAL_PROMPT=0 makes git
                // fail instead of waiting for credentials.
                fetch = await _git(
                    new[] { "fetch", "--quiet", "--no-tags", "origin", "+refs/heads/" + branch + ":" + remoteRef },
                    repoPath,
                    new Dictionary<string, string> { ["GIT_TERMINAL_PROMPT"] = "0" },
                    fetchCts.Token);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested is false)
            {
                // 上限 timeout（外側の ct は別）
                return Unmeasured(
                    branch,
                    ConductorMessages.Text(
                        "turn.warning.lane.base.origin.unmeasured#part.fetch.timeout",
                        ("branch", branch),
                        ("seconds", _fetchLimit.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture))));
            }
        }

        // The stopwatch covers only the fetch. Unmeasured results report 0 ms instead of this
        // time.
        measureStopwatch.Stop();
        if (!fetch.Success)
        {
            return Unmeasured(
                branch,
                ConductorMessages.Text(
                    "turn.warning.lane.base.origin.unmeasured#part.fetch.failed",
                    ("branch", branch),
                    ("exitCode", fetch.ExitCode),
                    ("stderr", fetch.Stderr.Trim())));
        }

        // This fetch duration is passed into every result produced after this point.
        var measuremsEarly = measureStopwatch.ElapsedMilliseconds;

        // 左が origin 側だけにある数、右がローカルのブランチ側だけにある数。
        var counted = await _git(
            new[] { "rev-list", "--left-right", "--count", remoteRef + "...refs/heads/" + branch },
            repoPath,
            null,
            ct);
        // A null separator splits on any whitespace. For example, output "3\t0" gives left 3
        // (origin-only commits) and right 0 (local-only commits).
        var pieces = counted.Stdout.Split(
            (char[]?)null,
            StringSplitOptions.RemoveEmptyEntries);
        if (!counted.Success
            || pieces.Length != 2
            || !int.TryParse(pieces[0], out var leftCount)
            || !int.TryParse(pieces[1], out var rightCount))
        {
            return Unmeasured(
                branch,
                ConductorMessages.Text(
                    "turn.warning.lane.base.origin.unmeasured#part.count",
                    ("branch", branch),
                    ("exitCode", counted.ExitCode),
                    ("stderr", counted.Stderr.Trim())));
        }

        // Nothing new on origin counts as Level, even when the local branch has commits of its
        // own.
        if (leftCount == 0)
        {
            return new OriginSync(OriginSyncOutcome.Level, branch, leftCount, rightCount, measuremsEarly, null);
        }

        // Commits on both sides mean a fast-forward is impossible, so the branch is left alone and
        // the local-only count is reported.
        if (rightCount > 0)
        {
            return new OriginSync(
                OriginSyncOutcome.Blocked,
                branch,
                leftCount,
                rightCount,
                measuremsEarly,
                ConductorMessages.Text(
                    "turn.lane.base.behind#part.blocker.diverged",
                    ("ahead", rightCount)));
        }

        // Modified tracked files block the update before anything is written.
        var dirty = await DirtyAsync(repoPath, ct);
        if (dirty is not null)
        {
            return new OriginSync(OriginSyncOutcome.Blocked, branch, leftCount, rightCount, measuremsEarly, dirty);
        }

        // A checked-out branch is advanced with merge --ff-only so the worktree follows. Any other
        // branch has its ref moved by fetching from the repository itself, which, without a +
        // prefix, git refuses unless it is a fast-forward.
        var current = await _git(new[] { "symbolic-ref", "-q", "--short", "HEAD" }, repoPath, null, ct);
        var merge = current.Success && current.Stdout.Trim() == branch
            ? await _git(
                new[] { "merge", "--ff-only", "--quiet", remoteRef },
                repoPath,
                null,
                ct)
            : await _git(
                new[] { "fetch", "--quiet", ".", remoteRef + ":refs/heads/" + branch },
                repoPath,
                null,
                ct);
        if (merge.Success)
        {
            return new OriginSync(
                OriginSyncOutcome.FastForwarded,
                branch,
                leftCount,
                rightCount,
                measuremsEarly,
                null);
        }

        // Git refused the update; its exit code and stderr go into the blocker reason.
        return new OriginSync(
            OriginSyncOutcome.Blocked,
            branch,
            leftCount,
            rightCount,
            measuremsEarly,
            ConductorMessages.Text(
                "turn.lane.base.behind#part.blocker.ff.failed",
                ("exitCode", merge.ExitCode),
                ("stderr", merge.Stderr.Trim())));
    }

    /// <summary>
    /// Gecerli dalin <c>origin</c>'e gore hazirligi: <see cref="MeasureAsync"/> ile ilerletildikten sonra
    /// yalniz ilerletilemeyen geride kalma kalir (ayrismissa Ahead).
    /// </summary>
    public async Task<OriginBranchReadiness> ReadinessAsync(string repoPath, CancellationToken ct)
    {
        // MeasureAsync may already have fast-forwarded here, so only a lag it could not remove
        // remains.
        var sync = await MeasureAsync(repoPath, null, ct);
        var state = sync.Outcome switch
        {
            OriginSyncOutcome.NoRemote => OriginBranchState.Absent,
            OriginSyncOutcome.Unmeasured => OriginBranchState.Unmeasured,
            OriginSyncOutcome.Blocked => sync.Ahead > 0 ? OriginBranchState.Ahead : OriginBranchState.Behind,
            _ => OriginBranchState.Current,
        };
        return new OriginBranchReadiness(state, sync.Behind, sync.Ahead, sync.Reason);
    }

    /// <summary>
    /// Returns null when the worktree is clean; otherwise it returns a blocker reason.
    /// </summary>
    private async Task<string?> DirtyAsync(string repoPath, CancellationToken ct)
    {
        // Untracked files are excluded, so only changes to tracked files count as dirty.
        var status = await _git(
            new[] { "status", "--porcelain", "--untracked-files=no" },
            repoPath,
            null,
            ct);
        if (!status.Success)
        {
            return ConductorMessages.Text(
                "turn.lane.base.behind#part.blocker.unread",
                ("error", ConductorMessages.Text(
                    "worktree.status.unreadable",
                    ("exitCode", status.ExitCode),
                    ("worktree", repoPath),
                    ("stderr", status.Stderr.Trim()))));
        }

        var lines = status.Stdout.Trim();
        if (lines.Length == 0)
        {
            return null;
        }

        // Each porcelain line is one changed path; for example, two modified files give a count of
        // 2.
        return ConductorMessages.Text(
            "turn.lane.base.behind#part.blocker.dirty",
            ("count", lines.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length));
    }

    /// <summary>
    /// Counts and elapsed time are zeroed because no comparison took place.
    /// </summary>
    private static OriginSync Unmeasured(string branch, string reason)
    {
        return new OriginSync(OriginSyncOutcome.Unmeasured, branch, 0, 0, 0, reason);
    }
}
