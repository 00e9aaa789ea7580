using PriroTec.Conductor.Dispatch.Commits;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

public sealed partial class WorktreeProvisioner
{
  async Task<LaneBaseResult> DetachAsync(
    string worktreePath,
    string laneHead,
    bool detached,
    string baseCommit,
    string source,
    string mainHead,
    List<string> lines,
    List<string> warnings,
    CancellationToken ct)
  {
    if (string.Equals(baseCommit, laneHead, StringComparison.OrdinalIgnoreCase) && detached)
    {
      lines.Add(ConductorMessages.Text("turn.note.lane.base#detached.in.place", ("base", Short(baseCommit)), ("source", source)));
      return new(lines, warnings);
    }

    string dirty = string.Equals(baseCommit, laneHead, StringComparison.OrdinalIgnoreCase)
      ? string.Empty
      : await PendingChangesAsync(worktreePath, ct);

    if (dirty.Length > 0 && string.Equals(baseCommit, mainHead, StringComparison.OrdinalIgnoreCase))
    {
      warnings.Add(ConductorMessages.Text("turn.warning.lane.base.kept#detached", ("lane", Short(laneHead)), ("base", Short(baseCommit)), ("source", source)) + Environment.NewLine + dirty);
      return new(lines, warnings);
    }

    if (dirty.Length > 0)
    {
      throw ConductorException.Conflict(
        "turn.lane.base.dirty",
        ConductorMessages.Text("turn.lane.base.dirty#detach", ("worktree", worktreePath), ("base", Short(baseCommit)), ("source", source)) + Environment.NewLine + dirty);
    }

    ProcessResult result = await _processRunner.RunAsync("git", ["checkout", "--detach", baseCommit], worktreePath, ct: ct);
    if (!result.Success)
    {
      throw ConductorException.Instrument(
        "turn.lane.base.failed",
        ConductorMessages.Text("turn.lane.base.failed#detach", ("worktree", worktreePath), ("base", Short(baseCommit)), ("exitCode", result.ExitCode), ("stderr", result.Stderr.Trim())));
    }

    lines.Add(ConductorMessages.Text("turn.note.lane.base#detached.moved", ("base", Short(baseCommit)), ("source", source), ("lane", Short(laneHead))));
    return new(lines, warnings);
  }

  async Task<(string Path, string Head)> ReattachAsync(string worktreePath, LaneBaseRequest request, string detachedHead, CancellationToken ct)
  {
    string? dirtyCarrier = await CarryDirtyAsync(worktreePath, detachedHead, ct);
    (string path, string head) attached = await AttachAsync(request.TargetBranch, request.RequestShortname, ct);

    if (dirtyCarrier is not null)
    {
      await PopDirtyAsync(attached.path, dirtyCarrier, ct);
      attached = (attached.path, (await GitAsync(attached.path, ["rev-parse", "HEAD"], ct)).Stdout.Trim());
    }

    return attached;
  }

  async Task<bool?> IsDetachedAsync(string worktreePath, CancellationToken ct)
  {
    ProcessResult result = await _processRunner.RunAsync("git", ["symbolic-ref", "-q", "HEAD"], worktreePath, ct: ct);
    return result.ExitCode switch
    {
      0 => false,
      1 => true,
      _ => null,
    };
  }

  async Task RequireDetachedWorkReachableAsync(string worktreePath, CancellationToken ct)
  {
    ProcessResult result = await _processRunner.RunAsync("git", ["rev-list", "HEAD", "--not", "--branches"], worktreePath, ct: ct);
    if (!result.Success)
    {
      throw ConductorException.Instrument(
        "worktree.detached.unreadable",
        ConductorMessages.Text("worktree.detached.unreadable", ("worktree", worktreePath), ("exitCode", result.ExitCode), ("stderr", result.Stderr.Trim())),
        null, ErrorParams.Of(("worktree", worktreePath), ("exitCode", result.ExitCode), ("stderr", result.Stderr.Trim())));
    }

    string[] commits = result.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (commits.Length > 0)
    {
      throw ConductorException.Conflict(
        "worktree.detached.orphan",
        ConductorMessages.Text("worktree.detached.orphan", ("worktree", worktreePath), ("count", commits.Length), ("commits", string.Join(", ", commits.Select(Short)))),
        null,
        ErrorParams.Of(("worktree", worktreePath), ("count", commits.Length), ("commits", commits.Select(Short).ToArray())));
    }
  }

  OriginBranchSync BaseOrigin => OriginSyncFor((args, dir, env, ct) => _processRunner.RunAsync("git", args, dir, env, ct: ct));

  internal OriginBranchSync OriginSyncFor(Func<IReadOnlyList<string>, string, IReadOnlyDictionary<string, string>?, CancellationToken, Task<ProcessResult>> git)
  {
    return new(git, fetchLimit);
  }

  async Task<LaneBaseResult> MeasureBaseBehindOriginAsync(string repoPath, CancellationToken ct)
  {
    OriginBranchReadiness readiness = await BaseOrigin.ReadinessAsync(repoPath, ct);
    return readiness.State switch
    {
      OriginBranchState.Absent => new([], []),
      OriginBranchState.Behind => BehindFail(repoPath, readiness.Behind),
      OriginBranchState.Ahead => AheadFail(repoPath, readiness.Ahead),
      OriginBranchState.Current => new([], []),
      _ => FetchWarn(readiness.Detail),
    };
  }

  async Task<(string Path, string Head)> SelectBaseAsync(
    LaneBaseRequest request,
    IReadOnlyList<LaneCommit> pending,
    string mainHead,
    string worktreePath,
    List<string> warnings,
    CancellationToken ct)
  {
    if (request.RecordedHead is not null)
    {
      string resolved = await ResolveRecordedAsync(request.RecordedHead, "recorded", mainHead, worktreePath, warnings, ct);
      await WarnForeignUnderBaseAsync(request, resolved, mainHead, worktreePath, warnings, ct);
      return (request.ResumeWorktree!, resolved);
    }

    LaneCommit? tip = pending.Where(static commit => PhaseCommitGrammar.OwnerContainedIn(commit.Message) is not null).LastOrDefault();
    if (tip is not null && PhaseCommitGrammar.OwnerContainedIn(tip.Message) is { } owner && tip.Sha != mainHead)
    {
      string note = await HoldAsync(owner, tip, worktreePath, ct);
      warnings.Add(note);
      return (request.ResumeWorktree!, tip.Sha.ToLowerInvariant());
    }

    return (request.ResumeWorktree!, mainHead);
  }

  // ListHoldsAsync: src/Dispatch/WorktreeProvisioner.FreshWorktree.cs icindeki kopya derlenir
#if SECOND_COPY
  async Task<IReadOnlyList<HoldRef>> ListHoldsAsync(string worktreePath, List<string> warnings, CancellationToken ct)
  {
    ProcessResult listed = await _processRunner.RunAsync("git", ["for-each-ref", "--format=%(refname:short) %(objectname)", "refs/heads/conductor/hold/"], worktreePath, ct: ct);
    if (!listed.Success)
    {
      warnings.Add(ConductorMessages.Text("turn.warning.lane.hold.unlisted", ("exitCode", listed.ExitCode), ("stderr", listed.Stderr.Trim())));
      return [];
    }

    return listed.Stdout
      .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
      .Select(static line => line.Split(' ', 2))
      .Where(static parts => parts.Length == 2)
      .Select(static parts => new HoldRef(parts[0], parts[1].Trim()))
      .ToArray();
  }
#endif

  async Task<string> ResolveRecordedAsync(
    string recordedCommit,
    string label,
    string mainHead,
    string worktreePath,
    List<string> warnings,
    CancellationToken ct)
  {
    ProcessResult main = await _processRunner.RunAsync("git", ["rev-parse", "--verify", "--quiet", recordedCommit + "^{commit}"], worktreePath, ct: ct);
    if (!main.Success)
    {
      throw ConductorException.Conflict("turn.lane.base.missing", ConductorMessages.Text("turn.lane.base.missing", ("label", label), ("sha", Short(recordedCommit))));
    }

    string sha = main.Stdout.Trim();
    string? resolved = await OutsideMainAsync(sha, label, mainHead, worktreePath, warnings, ct);
    if (resolved is not null)
      return resolved;

    foreach (string branch in LaneBranches.Select(static group => group.Ref).Distinct(StringComparer.OrdinalIgnoreCase))
    {
      ProcessResult sub = await _processRunner.RunAsync("git", ["rev-parse", "--verify", "--quiet", branch + "^{commit}"], worktreePath, ct: ct);
      if (!sub.Success)
        continue;

      string subSha = sub.Stdout.Trim();
      if (string.Equals(subSha, sha, StringComparison.OrdinalIgnoreCase))
        continue;

      if (await IsAncestorAsync(sha, subSha, worktreePath, ct))
        return subSha;
    }

    throw ConductorException.Conflict("turn.lane.base.missing", ConductorMessages.Text("turn.lane.base.missing", ("label", label), ("sha", Short(recordedCommit))));
  }

  async Task<string?> OutsideMainAsync(string sha, string label, string mainHead, string worktreePath, List<string> warnings, CancellationToken ct)
  {
    ProcessResult contained = await _processRunner.RunAsync("git", ["merge-base", "--is-ancestor", sha, mainHead], worktreePath, ct: ct);
    if (contained.ExitCode == 1)
    {
      return sha;
    }

    if (contained.ExitCode != 0)
    {
      warnings.Add(ConductorMessages.Text("turn.warning.lane.base.ancestry.unmeasured", ("label", label), ("sha", Short(sha)), ("exitCode", contained.ExitCode)));
    }

    return null;
  }

  async Task<bool> IsAncestorAsync(string ancestor, string descendant, string worktreePath, CancellationToken ct)
  {
    ProcessResult result = await _processRunner.RunAsync("git", ["merge-base", "--is-ancestor", ancestor, descendant], worktreePath, ct: ct);
    return result.ExitCode == 0;
  }

  async Task WarnForeignUnderBaseAsync(
    LaneBaseRequest request,
    string baseCommit,
    string mainHead,
    string worktreePath,
    List<string> warnings,
    CancellationToken ct)
  {
    if (await IsAncestorAsync(baseCommit, mainHead, worktreePath, ct))
    {
      return;
    }

    IReadOnlyList<LaneCommit> commits = await CommitsAsync(worktreePath, baseCommit, mainHead, ct);
    if (commits.Count == 0)
    {
      return;
    }

    LaneCommit leader = commits[0];
    if (PhaseCommitGrammar.ContainedIn(leader.Message) is { } owner && owner.Kind == PhaseCommitKind.Integration && commits.Take(1).All(commit => commit.Parents.Count == 2) && await IsSyncMergeAsync(leader, mainHead, worktreePath, ct))
    {
      return;
    }

    foreach (LaneCommit commit in commits)
    {
      warnings.Add(ConductorMessages.Text("turn.note.lane.base#foreign.commit", ("commit", commit.Describe()), ("base", Short(baseCommit))));
    }

    await RecoverHoldsAsync(worktreePath, warnings, ct);

    warnings.Add(ConductorMessages.Text("turn.warning.lane.base.foreign", ("count", commits.Count), ("lane", request.ResumeWorktree!), ("base", Short(baseCommit))));
  }

  async Task<bool> IsSyncMergeAsync(LaneCommit merge, string mainHead, string worktreePath, CancellationToken ct)
  {
    foreach (string second in merge.Parents.Skip(1))
    {
      ProcessResult sub = await _processRunner.RunAsync("git", ["merge-base", "--is-ancestor", second, mainHead], worktreePath, ct: ct);
      if (sub.ExitCode != 0)
      {
        return false;
      }
    }

    return true;
  }

  async Task<string> HoldAsync(PhaseCommitOwner owner, LaneCommit tip, string worktreePath, CancellationToken ct)
  {
    string branch = owner.HoldBranch;
    ProcessResult attempt = await _processRunner.RunAsync("git", ["rev-parse", "--verify", "--quiet", "refs/heads/" + branch], worktreePath, ct: ct);
    string current = attempt.Stdout.Trim();

    if (!attempt.Success || current.Length == 0)
    {
      ProcessResult created = await _processRunner.RunAsync("git", ["branch", branch, tip.Sha], worktreePath, ct: ct);
      if (!created.Success)
      {
        throw HoldFailed(branch, tip, $"git branch exit {created.ExitCode}: {created.Stderr.Trim()}");
      }

      return ConductorMessages.Text("turn.note.lane.hold#created", ("branch", branch), ("tip", tip.Describe()));
    }

    if (string.Equals(current, tip.Sha, StringComparison.OrdinalIgnoreCase))
    {
      return ConductorMessages.Text("turn.note.lane.hold#in.place", ("branch", branch), ("tip", tip.Describe()));
    }

    ProcessResult contained = await _processRunner.RunAsync("git", ["merge-base", "--is-ancestor", tip.Sha, current], worktreePath, ct: ct);
    if (contained.ExitCode == 0)
    {
      return ConductorMessages.Text("turn.note.lane.hold#contained", ("tip", tip.Describe()), ("branch", branch), ("current", Short(current)));
    }

    ProcessResult behind = await _processRunner.RunAsync("git", ["merge-base", "--is-ancestor", current, tip.Sha], worktreePath, ct: ct);
    if (behind.ExitCode == 0)
    {
      ProcessResult moved = await _processRunner.RunAsync("git", ["update-ref", "refs/heads/" + branch, tip.Sha, current], worktreePath, ct: ct);
      if (!moved.Success)
      {
        throw HoldFailed(branch, tip, $"git update-ref exit {moved.ExitCode}: {moved.Stderr.Trim()}");
      }

      return ConductorMessages.Text("turn.note.lane.hold#moved", ("branch", branch), ("current", Short(current)), ("tip", tip.Describe()));
    }

    if (contained.ExitCode is not (0 or 1) || behind.ExitCode is not (0 or 1))
    {
      throw HoldFailed(branch, tip, ConductorMessages.Text("turn.lane.hold.failed#part.ancestry", ("contained", contained.ExitCode), ("behind", behind.ExitCode)));
    }

    throw ConductorException.Conflict("turn.lane.hold.conflict", ConductorMessages.Text("turn.lane.hold.conflict", ("owner", owner), ("branch", branch), ("current", Short(current)), ("tip", tip.Describe())));
  }
}
