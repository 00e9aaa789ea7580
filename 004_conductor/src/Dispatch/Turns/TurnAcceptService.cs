/*
 * Accepts an approved task phase by merging its lane commit into the branch checked out at the
 * app's repository, or by reporting that no merge is needed. AcceptTurnAsync wraps
 * MoveAcceptedAsync and then revokes the phase's keys. MoveAcceptedAsync resolves and verifies the
 * target before taking the repo-root lock. Under the lock it checks the branch and origin, runs
 * the ancestry and surface gates, writes an accept intent and merges with --no-ff. It releases the
 * lock before the build gate runs and the prepare worktrees are fast-forwarded. Merge failures
 * leave an evidence branch, abort the merge and become conflict or instrument errors.
 */
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Commits;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.Turns.Locks;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Errors;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using static PriroTec.Conductor.Messages.ConductorMessages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// 승인된 Phase 의 lane 커밋을 통합 브랜치에 합친다.
/// 저장소 일은 TurnSessionHost 가 맡고, 이 서비스는 작업 서버 조회·근거 해석·merge 커밋 조립·거부 매핑을 쥔다.
/// </summary>
public sealed class TurnAcceptService(
    ITaskServerClient taskServer,
    AppPathResolver appPathResolver,
    TurnSessionHost host,
    WorktreeProvisioner worktreeProvisioner,
    RepoRootLock repoRootLock,
    TurnAcceptGate acceptGate,
    IOptions<ConductorOptions> options,
    IHostApplicationLifetime lifetime,
    TimeProvider clock,
    TurnKeyRevocation keyRevocation,
    ITurnLedger ledger,
    IProjectCheckoutStore checkouts,
    IMachineSettingsStore? machine = null)
{
    /// <summary>
    /// Read through IOptions on each access, so every helper sees the same bound ConductorOptions
    /// instance.
    /// </summary>
    private ConductorOptions Opt => options.Value;
    /// <summary>
    /// Token for the post-merge stretch: it only fires on application shutdown, so a caller
    /// cancelling the request cannot stop work once the repository has been changed.
    /// </summary>
    private CancellationToken AppLifetime => lifetime.ApplicationStopping;

    /// <summary>git 한 번 — 호스트에 맡긴다.</summary>
    private Task<Dispatch.Process.ProcessResult> RunGitAsync(
        IReadOnlyList<string> args, string? workingDirectory, CancellationToken ct)
        => host.RunGitAsync(args, workingDirectory, ct);

    /// <summary>
    /// Built fresh on every access; like the other gate properties below, it shares only the
    /// host-backed RunGitAsync delegate and holds no state between accepts.
    /// </summary>
    private TurnAncestorGate AncestorGate
        => new(taskServer, RunGitAsync);

    /// <summary>lane 가지 확인·정렬([TurnLaneBranchResolver]).</summary>
    private TurnLaneBranchResolver LaneBranches => new(RunGitAsync);

    /// <summary>보류 가지 되돌림([TurnBranchRelease]).</summary>
    private TurnBranchRelease BranchRelease => new(taskServer, RunGitAsync);

    /// <summary>
    /// The scopes file name comes from the worktree options, so the surface gate looks for the same
    /// file name the worktrees are configured with.
    /// </summary>
    private TurnAcceptSurfaceGate SurfaceGate => new(taskServer, RunGitAsync, scopesFileName: Opt.Worktree.ScopesFile);

    /// <summary>
    /// lane 커밋을 merge 한다. 이미 들어가 있으면 새 커밋 없이 성공을 돌려준다.
    /// 끝나면 이 Phase 의 열쇠를 회수한다.
    /// </summary>
    public async Task<AcceptTurnReport> AcceptTurnAsync(AcceptTurnRequest request, CancellationToken ct = default)
    {
        // If MoveAcceptedAsync throws (rejection, conflict, dirty checkout), the exception
        // propagates and the revocation below is skipped; already-merged and carried results do
        // reach it.
        var moved = await MoveAcceptedAsync(request, ct);

        // Uses the app-lifetime token rather than ct, so a cancelled request does not leave the
        // phase's keys unrevoked after a successful move.
        var revoked = await keyRevocation.RevokePhaseAsync(request.TaskNumber, request.PhaseNumber, AppLifetime);
        // The report is copied with only KeyRevocations replaced.
        return moved with { KeyRevocations = revoked };
    }

    /// <summary>수락 본문 — 근거 해석, 잠금, 원점 확인, merge, 빌드 게이트, lane 정렬.</summary>
    private async Task<AcceptTurnReport> MoveAcceptedAsync(AcceptTurnRequest request, CancellationToken ct)
    {
        // One warnings list is threaded through every step and ends up in whichever report is
        // returned, including the early already-merged ones.
        var warnings = new List<string>();
        // Deconstruction follows AcceptTarget's positional order; this step may throw rejections
        // before any lock is taken, so an unapproved phase never waits on the repo lock.
        var (phase, ctx, taskRef, verdict, repoPath, appKey, repoRoot, laneCommit, hasCheckpoint)
            = await ResolveAcceptTargetAsync(request, warnings, ct);

        // Waits with the request token, so a cancelled request can still give up here; the lease
        // is released in the finally below on every path.
        var (lease, repoLock) = await AcquireRepoRootLockAsync(repoPath, ct);
        BuildAcceptRecord? intent = null;      // merge 직전에 단 수락 intent 기록
        // Set only after origin sync, and later used to decide whether the origin line is appended
        // to the summary.
        var originFastForwarded = false;
        // merge 이후 구간은 요청 취소가 아닌 앱 종료 신호만 따른다.
        var committed = AppLifetime;

        // These locals are assigned inside the try; every path through it either assigns them all,
        // returns early or throws, so they are definitely assigned after the finally.
        string targetBranch;
        string laneBranch;
        string message;
        string? baselineCommit;
        string? mergeCommit;
        EffectiveBuildGate? buildConfig;
        TurnResolutionView? resolution;
        string origin;
        try
        {
            // Failure to read the branch does not throw; a sentinel value flows on and is treated
            // as no branch during origin sync.
            targetBranch = await ReadBranchAsync(repoPath, ct);

            // The branch gate checks the project's checkout record for this repo root and current
            // branch before anything is merged.
            var branchPassage = new TurnAcceptBranchGate(checkouts)
                .Require(ctx.Project, repoRoot, targetBranch, taskRef, request.PhaseNumber);
            // Computed before origin sync; it is recomputed later only if origin fast-forwarded
            // the branch.
            bool inHead = await IsInHeadAsync(laneCommit, repoPath, ct);
            // Only produces a warning line, and the lane commit's presence in HEAD is one of its
            // inputs; a null result adds nothing.
            var mismatch = branchPassage.Warning(targetBranch, inHead);
            if (mismatch is not null) warnings.Add(mismatch);

            // Origin has not been measured yet, so the report carries a null origin line.
            var alreadyMerged = await AlreadyMergedAsync(inHead, null);
            // Returns before origin sync, the gates and the merge; the lock is still released by
            // the finally.
            if (alreadyMerged is not null) return CarriedUnneeded(alreadyMerged, request);

            // Throws a conflict when origin is ahead or has diverged, so such an accept stops here
            // without writing an intent or merging.
            var originSync = await SyncWithOriginAsync(repoPath, targetBranch, taskRef, request.PhaseNumber, warnings, ct);
            origin = originSync.Line;
            originFastForwarded = originSync.FastForwarded;

            // 원점이 ff 로 앞서 lane 커밋이 이미 머리에 들어왔으면 새 merge 없이 끝낸다.
            if (originSync.FastForwarded)
            {
                // A fast-forward from origin may have brought the lane commit in, so containment
                // is measured again against the new HEAD and this time the origin line is kept.
                var movedByOrigin = await AlreadyMergedAsync(await IsInHeadAsync(laneCommit, repoPath, ct), origin);
                if (movedByOrigin is not null) return CarriedUnneeded(movedByOrigin, request);
            }

            // 운반 선언 — 다른 Phase 가 이 Phase 의 변경을 실어 나른다고 적고 돌려준다.
            if (request.CarriedByPhase is { } carrying)
                return AlreadyMergedReport(taskRef, request.PhaseNumber, verdict, repoPath, targetBranch, laneCommit, warnings,
                    acceptGate.ResolveConfig(ctx, phase, repoRoot), repoLock,
                    DeclaredView(await new TurnCarriedDeclaration(
                            taskServer, RunGitAsync, ledger, clock)
                        .DeclareAsync(ctx.Project, taskRef, ctx.TaskNumber, request.PhaseNumber,
                            laneCommit, carrying, repoPath, targetBranch, ct))) with { Origin = origin };

            // 기록된 소유 lane 의 가지 이름을 되짚는다.
            var owners = ledger.ListPhaseWriterLanes(ctx.TaskNumber, request.PhaseNumber)
                .Select(lane => PrepareOrchestrator.BranchName(appKey, lane)).ToList();
            // Resolves which lane branch the commit belongs to, given the branch names derived
            // from the ledger's recorded writer lanes; it may add warnings.
            laneBranch = await LaneBranches.ResolveAsync(
                laneCommit, targetBranch, appKey, repoPath, ctx.TaskNumber, taskRef, request.PhaseNumber, owners, warnings, ct);
            // Runs only after the early returns, so an already-merged phase is reported even if
            // the checkout has local edits.
            await RequireCleanCheckoutAsync(repoPath, ct);
            // Ancestry gate: called for the lane commit in this repo with the warnings list,
            // before the surface gate, the intent and the merge.
            await AncestorGate.RequireOwnAncestryAsync(taskRef, ctx.TaskNumber, request.PhaseNumber,
                laneCommit, repoPath, warnings, ct);
            // The surface gate receives the possibly unknown checkpoint flag and the
            // ledger-derived surface path for this phase's role.
            await SurfaceGate.RequireApprovalAsync(taskRef, ctx.TaskNumber, request.PhaseNumber,
                hasCheckpoint, laneCommit, repoRoot, TurnResolution.SurfacePath(ledger, taskRef, ctx.TaskNumber, request.PhaseNumber, phase.Role), ct);
            // 실패 상관성 적재용 HEAD — 읽기 실패면 적재를 생략한다.
            baselineCommit = await ReadBaselineAnchorAsync(repoPath, ct);
            // Failure here is tolerated: SummaryFrom receives null and builds the subject from the
            // task reference, phase number and phase name instead.
            var subjectCmd = await RunGitAsync(["log", "-1", "--format=%s", laneCommit], repoPath, ct);
            var workSubject = TurnAcceptance.SummaryFrom(subjectCmd.Success ? subjectCmd.Stdout : null, taskRef, request.PhaseNumber, phase.Name);
            // The machine id is read only when a machine settings store was supplied; without one,
            // null is passed to the message builder.
            message = TurnAcceptance.MergeMessage(taskRef, request.PhaseNumber, workSubject, verdict, laneBranch, laneCommit,
                machine?.Get("credentials.machine.id"));

            // merge 직전에만 기록한다 — 검증 실패 시에는 intent 를 남기지 않는다.
            if (baselineCommit is not null)
                intent = acceptGate.WriteAcceptIntent(
                    ctx, request.PhaseNumber, taskRef, laneCommit, baselineCommit, warnings);

            // Computed before merging so a conflict error can tell the operator where the
            // resolution path is.
            var resolutionPath = TurnResolution.ConflictPath(ledger, taskRef, ctx.TaskNumber, request.PhaseNumber, phase.Role);
            // Runs on the app-lifetime token; if the merge fails, MergeLaneCommitAsync throws and
            // the steps below are skipped.
            mergeCommit = await MergeLaneCommitAsync(
                taskRef, request.PhaseNumber, laneCommit, repoPath, message, intent, warnings, committed, resolutionPath);
            // Reached only after a successful merge, so the ledger records a resolution as carried
            // only when its commit actually landed.
            resolution = MarkCarried(ctx.TaskNumber, taskRef, request.PhaseNumber, laneCommit);
            // Branch release also runs on the app-lifetime token, since the merge commit already
            // exists.
            await BranchRelease.ReleaseAsync(
                phase, taskRef, ctx.TaskNumber, request.PhaseNumber, repoPath, warnings, committed);

            // 머지 후 설정으로 빌드 게이트를 평가한다.
            buildConfig = await acceptGate.ResolveMergedConfigAsync(
                ctx, phase, repoRoot, baselineCommit, mergeCommit, committed);
        }
        finally
        {
            // The lock covers only repository mutation; the build gate and lane alignment below
            // run after other accepts on the same repo root may proceed.
            lease.Dispose();
        }

        // Starts the build gate with the post-merge configuration, baseline and merge commits, and
        // the intent written before the merge, with any failure correlation anchored on them.
        var evaluation = await acceptGate.StartAcceptGateAsync(buildConfig, ctx, phase,
            request.PhaseNumber, taskRef, repoRoot, repoPath, laneCommit, baselineCommit, mergeCommit, intent, warnings, committed);
        // Alignment never throws for expected failures; each skipped or failed worktree becomes
        // one warning line.
        var alignments = await AlignLanesAsync(appKey, repoPath, committed);
        foreach (var skipped in alignments.Where(a => !a.FastForwarded))
            warnings.Add(Text("turn.warning.accept.lane.align.skipped",
                ("lane", skipped.Lane), ("reason", skipped.SkipReason)));

        // The summary counts aligned worktrees and notes the build gate outcome before optional
        // resolution and origin notes are appended.
        var summary = AcceptSummaryMessage(taskRef, request.PhaseNumber, verdict, targetBranch, alignments, evaluation);
        if (resolution is not null)
            summary = summary + " " + resolution.Note;
        // The origin line is appended only when origin moved the branch; otherwise it stays in the
        // report's Origin field alone.
        if (originFastForwarded)
            summary = summary + " " + origin;

        // The false in the ninth position marks a real merge; AlreadyMergedReport passes true
        // there and leaves the merge commit and message empty.
        return new AcceptTurnReport(
            taskRef, request.PhaseNumber, verdict.Via, verdict.Evidence,
            repoPath, targetBranch, laneBranch, laneCommit, false, message,
            alignments, warnings, summary, evaluation, buildConfig,
            verdict.AcceptedAt, verdict.ReviewResult, mergeCommit, repoLock,
            null, resolution, origin, null, null);

        // 이미 머리에 있거나 다른 Phase 가 실어 나른 경우의 보고 — 둘 다 아니면 null.
        async Task<AcceptTurnReport?> AlreadyMergedAsync(bool inHead, string? originLine)
        {
            // When the lane commit is already in HEAD, the carriage lookup is skipped; otherwise
            // another phase may have carried it, which also counts as merged.
            var carriedBy = inHead
                ? null
                : await CarriedByAsync(ctx.TaskNumber, request.PhaseNumber, repoPath, ct);
            // Null tells the caller to continue with the normal merge path.
            if (!inHead && carriedBy is null) return null;
            // The build config is resolved from the current checkout without merging, and the
            // result is marked as already merged.
            return AlreadyMergedReport(taskRef, request.PhaseNumber, verdict, repoPath, targetBranch, laneCommit, warnings,
                acceptGate.ResolveConfig(ctx, phase, repoRoot), repoLock, carriedBy) with { Origin = originLine };
        }
    }

    /// <summary>repo root 잠금 획득 및 대기 시간 측정.</summary>
    private async Task<(IDisposable Lease, RepoRootLockWait RepoLock)> AcquireRepoRootLockAsync(
        string repoPath, CancellationToken ct)
    {
        // The lock is keyed by the repository root, so accepts for different apps or modules in
        // the same repository are serialized.
        var repoRoot = WorktreeProvisioner.RepoRootOf(repoPath);
        // The wait is timed through the injected TimeProvider; for example, timestamps 1.2 s apart
        // give a RepoLock wait of 1200 ms in the report.
        var waitStarted = clock.GetTimestamp();
        var lease = await repoRootLock.AcquireAsync(repoRoot, ct);
        var repoLock = new RepoRootLockWait(repoRoot, clock.GetElapsedTime(waitStarted).TotalMilliseconds);
        return (lease, repoLock);
    }

    /// <summary>체크아웃에 추적 파일 변경이 없는지 확인한다.</summary>
    private async Task RequireCleanCheckoutAsync(string repoPath, CancellationToken ct)
    {
        // Untracked files are ignored, so only modified or staged tracked files block the accept.
        var status = await RunGitAsync(["status", "--porcelain", "--untracked-files=no"], repoPath, ct);
        // A failed status command is an instrument failure, distinct from a dirty checkout, and
        // carries the exit code and output tail.
        if (!status.Success)
            throw ConductorException.Instrument(
                "turn.accept.status.failed",
                Text("turn.accept.status.failed", ("repoPath", repoPath), ("exitCode", status.ExitCode), ("tail", TurnSessionHost.Tail(status.Stderr, status.Stdout))));
        // Any porcelain output means tracked changes exist; the listing is appended under the
        // message so the operator sees which paths are affected.
        if (status.Stdout.Trim().Length > 0)
            throw ConductorException.Conflict(
                "turn.accept.checkout.dirty",
                Text("turn.accept.checkout.dirty", ("repoPath", repoPath)) + System.Environment.NewLine + status.Stdout.Trim());
    }

    /// <summary>실패 상관성 캡처용 HEAD 읽기. 실패면 null.</summary>
    private Task<string?> ReadBaselineAnchorAsync(string repoPath, CancellationToken ct)
        => host.ReadHeadAsync(repoPath, ct);

    /// <summary>lane 커밋을 수용 가지에 merge 한다 — 실패하면 intent 를 버리고 거부로 매핑한다.</summary>
    private async Task<string?> MergeLaneCommitAsync(
        string taskRef, int phaseNumber, string laneCommit, string repoPath,
        string message, BuildAcceptRecord? intent,
        List<string> warnings, CancellationToken committed, string resolutionPath)
    {
        // --no-ff always creates a merge commit even when a fast-forward would do, and the -c
        // options set the author for this command alone instead of relying on repository config.
        var merge = await RunGitAsync(
            ["-c", $"user.name={Opt.Turns.MergeAuthorName}", "-c", $"user.email={Opt.Turns.MergeAuthorEmail}",
             "merge", "--no-ff", "-m", message, laneCommit],
            repoPath, committed);
        // FailMergeAsync always throws, so the code after this block runs only for a successful
        // merge.
        if (!merge.Success)
        {
            // The intent is discarded before the throw so no accept record remains for a merge
            // that never happened.
            acceptGate.DiscardAcceptIntent(intent, warnings);
            await FailMergeAsync(taskRef, phaseNumber, laneCommit, repoPath, merge, resolutionPath, committed);
        }

        // A merge that succeeded but whose HEAD cannot be read still counts as accepted; the merge
        // commit is null and a warning is added.
        var headCommand = await RunGitAsync(["rev-parse", "HEAD"], repoPath, committed);
        var mergeCommit = headCommand.Success ? headCommand.Stdout.Trim() : null;
        if (mergeCommit is null)
            warnings.Add(Text("turn.warning.accept.merge.head.unread"));
        return mergeCommit;
    }

    /// <summary>accept 요약 메시지 조립 — 정렬 수와 빌드 게이트 결과를 덧붙인다.</summary>
    private string AcceptSummaryMessage(
        string taskRef,
        int phaseNumber,
        TurnAcceptanceVerdict verdict,
        string targetBranch,
        IReadOnlyList<LaneAlignment> alignments,
        BuildGateEvaluation? evaluation)
    {
        // aligned counts only fast-forwarded worktrees, e.g. 3 worktrees with one skipped give
        // aligned 2 of total 3.
        var summary = Text(
            "turn.accept.summary#merged",
            ("taskRef", taskRef),
            ("phase", phaseNumber),
            ("via", verdict.Via),
            ("targetBranch", targetBranch),
            ("author", Opt.Turns.MergeAuthorName),
            ("email", Opt.Turns.MergeAuthorEmail),
            ("aligned", alignments.Count(a => a.FastForwarded)),
            ("total", alignments.Count));
        // The build gate part is omitted both when no evaluation exists and when the gate was
        // skipped.
        if (evaluation is not null && evaluation.Outcome != BuildGateOutcome.Skipped)
            summary += Text("turn.accept.summary#part.build.gate", ("outcome", evaluation.Outcome), ("note", evaluation.Note));
        return summary;
    }

    /// <summary>
    /// 승인된 Phase 와 수락할 lane 커밋을 읽는다 — 승인이 증명되지 않거나 커밋이 없으면 거부한다.
    /// </summary>
    private async Task<AcceptTarget> ResolveAcceptTargetAsync(
        AcceptTurnRequest request,
        List<string> warnings,
        CancellationToken ct)
    {
        // Errors from fetching the phase itself are not caught and abort the accept.
        var phase = await taskServer.GetPhaseAsync(request.TaskNumber, request.PhaseNumber, ct);
        var ctx = phase.TaskContext;
        var taskRef = ctx.RefOrNumber();
        bool? hasCheckpoint = null;
        // The checkpoint lookup is best-effort: expected failures leave hasCheckpoint null with a
        // warning, other exceptions propagate, and a phase missing from the list also yields null.
        try
        {
            var phases = await taskServer.ListPhasesAsync(request.TaskNumber, ct);
            hasCheckpoint = phases.FirstOrDefault(p => p.Number == request.PhaseNumber)?.HasCheckpoint;
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            warnings.Add(Text("turn.warning.accept.checkpoint.unmeasured", ("error", ex.Message)));
        }

        // A null verdict means approval could not be proven from the phase and checkpoint state;
        // the rejection carries the reason text.
        var verdict = TurnAcceptance.Resolve(phase, hasCheckpoint);
        if (verdict is null)
            throw ConductorException.Rejected(
                "turn.accept.phase.not.accepted",
                Text("turn.accept.phase.not.accepted",
                    ("taskRef", taskRef), ("phaseNumber", request.PhaseNumber),
                    ("reason", TurnAcceptance.UnprovenReason(phase, hasCheckpoint))));

        // A missing or whitespace-only commit is rejected before any repository is resolved.
        var targetCommit = (phase.GitCommit ?? string.Empty).Trim();
        if (targetCommit.Length == 0)
            throw ConductorException.Rejected(
                "turn.accept.no.commit",
                Text("turn.accept.no.commit",
                    ("taskRef", taskRef), ("phaseNumber", request.PhaseNumber), ("via", verdict.Via)));

        var repoPath = await appPathResolver.ResolveAsync(ctx.Project, ctx.App, ctx.Module, ct);
        var appKey = AppPathResolver.BuildKey(ctx.Project, ctx.App, ctx.Module);

        // An unmeasurable repo root is an instrument failure; the failure text is assumed present
        // whenever the root is null.
        var (repoRoot, measureFailure) = await host.MeasureRepoRootAsync(repoPath, ct);
        if (repoRoot is null)
            throw ConductorException.Instrument(
                "turn.accept.repo.root.unmeasured",
                Text("turn.accept.repo.root.unmeasured",
                    ("taskRef", taskRef), ("phaseNumber", request.PhaseNumber), ("failure", measureFailure!)));
        // The ^{commit} suffix makes rev-parse fail unless the value resolves to a commit, and its
        // stdout gives the full object name used as LaneCommit from here on.
        var verify = await RunGitAsync(["rev-parse", "--verify", targetCommit + "^{commit}"], repoPath, ct);
        if (!verify.Success)
            throw ConductorException.Rejected(
                "turn.accept.commit.not.found",
                Text("turn.accept.commit.not.found",
                    ("commit", targetCommit), ("repoPath", repoPath), ("tail", TurnSessionHost.Tail(verify.Stderr, verify.Stdout))));

        return new AcceptTarget(Phase: phase, Ctx: ctx, TaskRef: taskRef, Verdict: verdict, RepoPath: repoPath, AppKey: appKey,
            RepoRoot: repoRoot, LaneCommit: verify.Stdout.Trim(), HasCheckpoint: hasCheckpoint);
    }

    /// <summary>
    /// merge 실패를 처리한다. 증거 가지를 남기고 merge 를 중단한 뒤,
    /// 충돌 파일이 있으면 충돌로, 없으면 계측 실패로 던진다.
    /// </summary>
    private async Task FailMergeAsync(
        string taskRef, int phaseNumber, string laneCommit, string repoPath,
        ProcessResult merge, string resolutionPath, CancellationToken ct)
    {
        // The evidence branch is created at the lane commit before the abort; if creating it
        // fails, that outcome is recorded in the message rather than thrown.
        var evidenceBranch = TurnAcceptance.EvidenceBranch(taskRef, phaseNumber);
        var evidence = await RunGitAsync(["branch", evidenceBranch, laneCommit], repoPath, ct);
        var evidenceResult = evidence.Success
            ? Text("turn.accept.merge#part.evidence.created", ("branch", evidenceBranch), ("commit", laneCommit))
            : Text("turn.accept.merge#part.evidence.failed", ("tail", TurnSessionHost.Tail(evidence.Stderr, evidence.Stdout)), ("commit", laneCommit));

        // Unmerged paths are listed before aborting, because the abort clears the unmerged state
        // they are read from; a failed listing counts as no conflicts.
        var conflicted = await RunGitAsync(["diff", "--name-only", "--diff-filter=U"], repoPath, ct);
        var conflictedFiles = conflicted.Success
            ? conflicted.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : Array.Empty<string>();
        // The abort result is only reported, so the thrown error says whether the checkout was
        // restored.
        var abort = await RunGitAsync(["merge", "--abort"], repoPath, ct);
        var abortResult = abort.Success
            ? Text("turn.accept.merge#part.abort.done")
            : Text("turn.accept.merge#part.abort.failed", ("tail", TurnSessionHost.Tail(abort.Stderr, abort.Stdout)));

        // Any unmerged path makes this a conflict with the file list and resolution path;
        // otherwise the merge output tail is reported as an instrument failure.
        if (conflictedFiles.Length > 0)
            throw ConductorException.Conflict(
                "turn.accept.merge.conflict",
                Text(
                    "turn.accept.merge.conflict",
                    ("taskRef", taskRef),
                    ("phaseNumber", phaseNumber),
                    ("detail", Text("turn.accept.merge#part.detail.conflict", ("count", conflictedFiles.Length), ("files", string.Join(", ", conflictedFiles)))),
                    ("evidence", evidenceResult),
                    ("aborted", abortResult),
                    ("resolution", resolutionPath)));

        throw ConductorException.Instrument(
            "turn.accept.merge.failed",
            Text(
                "turn.accept.merge.failed",
                ("taskRef", taskRef),
                ("phaseNumber", phaseNumber),
                ("detail", Text("turn.accept.merge#part.detail.output", ("tail", TurnSessionHost.Tail(merge.Stderr, merge.Stdout)))),
                ("evidence", evidenceResult),
                ("aborted", abortResult)));
    }

    /// <summary>
    /// 현재 HEAD 가지 이름을 읽는다. 읽지 못하면 <see cref="TurnAcceptance.UnreadableBranch"/> 를 돌려준다.
    /// </summary>
    private async Task<string> ReadBranchAsync(string repoPath, CancellationToken ct)
    {
        // On a detached HEAD git prints the literal HEAD, which SyncWithOriginAsync treats like an
        // unreadable branch.
        var current = await RunGitAsync(["rev-parse", "--abbrev-ref", "HEAD"], repoPath, ct);
        var rawBranch = current.Stdout.Trim();
        return current.Success && rawBranch.Length > 0 ? rawBranch : TurnAcceptance.UnreadableBranch;
    }

    /// <summary>
    /// 앱의 prepare 작업 사본마다 수용 커밋까지 빨리 감기를 시도하고 그 결과를 돌려준다.
    /// 실패는 던지지 않고 정렬 실패 한 줄로 돌려준다.
    /// </summary>
    private async Task<IReadOnlyList<LaneAlignment>> AlignLanesAsync(string appKey, string repoPath, CancellationToken ct)
    {
        // The worktree container is the provisioner root joined with the app key; if it does not
        // exist there is nothing to align and the list is empty.
        var containerRoot = Path.Combine(worktreeProvisioner.RequireRoot(), appKey);
        if (!Directory.Exists(containerRoot))
            return Array.Empty<LaneAlignment>();

        var alignments = new List<LaneAlignment>();
        // Ordinal ordering keeps the alignment list and its warnings in a stable order across
        // runs.
        var worktrees = Directory.EnumerateDirectories(containerRoot, "prepare-*")
            .OrderBy(p => p, StringComparer.Ordinal);
        foreach (var worktree in worktrees)
        {
            // The lane is the directory name after the prefix, e.g. prepare-a1 gives a1.
            var lane = Path.GetFileName(worktree).Substring("prepare-".Length);
            try
            {
                // A null skip reason means the worktree was fast-forwarded; any text means it was
                // left where it was.
                var skipReason = await worktreeProvisioner.FastForwardToSourceAsync(worktree, repoPath, ct);
                alignments.Add(new LaneAlignment(lane, worktree, skipReason is null, skipReason));
            }
            catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
            {
                // Expected failures become an unaligned entry; other exceptions escape and abort
                // the rest of the accept after the merge.
                alignments.Add(new LaneAlignment(lane, worktree, false,
                    Text("turn.accept.alignment#failed", ("error", ex.Message))));
            }
        }
        return alignments;
    }

    /// <summary>lane 커밋이 HEAD 의 조상인지 확인한다.</summary>
    private async Task<bool> IsInHeadAsync(string laneCommit, string repoPath, CancellationToken ct)
    {
        // Only exit code 0 counts as contained; exit 1 (not an ancestor) and any git error both
        // read as not in HEAD.
        var check = await RunGitAsync(["merge-base", "--is-ancestor", laneCommit, "HEAD"], repoPath, ct);
        return check.ExitCode == 0;
    }

    /// <summary>새 merge 없이 끝난 수락의 보고 — 빌드 게이트는 건너뛴 것으로 적는다.</summary>
    private static AcceptTurnReport AlreadyMergedReport(
        string taskRef, int phaseNumber, TurnAcceptanceVerdict verdict, string repoPath, string targetBranch,
        string laneCommit, List<string> warnings, EffectiveBuildGate? mergedConfig, RepoRootLockWait repoLock,
        TurnResolutionView? carriedBy = null)
    {
        // A carrier's note replaces the standard already-merged summary.
        var summary = carriedBy?.Note ?? Text("turn.accept.summary#already.merged",
            ("taskRef", taskRef), ("phase", phaseNumber), ("laneCommit", laneCommit), ("targetBranch", targetBranch));
        // A skipped evaluation is recorded only when a build config exists; with no config the
        // evaluation is null.
        var evaluation = mergedConfig is null
            ? null
            : new BuildGateEvaluation(BuildGateOutcome.Skipped, Text("turn.note.accept.already.merged"),
                null, null, null, null, null, null, null, null);
        // No lane branch search, merge message, alignments or merge commit exist on this path, so
        // placeholders and empty values fill those fields.
        return new AcceptTurnReport(
            taskRef, phaseNumber, verdict.Via, verdict.Evidence,
            repoPath, targetBranch, Text("turn.accept.lane.branch#not.searched"), laneCommit, true, string.Empty,
            Array.Empty<LaneAlignment>(), warnings, summary, evaluation, mergedConfig,
            verdict.AcceptedAt, verdict.ReviewResult, null, repoLock,
            null, carriedBy, null, null, null);
    }

    /// <summary>
    /// 원점과의 앞섬·뒤처짐을 잰다. 원점이 앞서 빨리 감겼으면 그 사실을 돌려주고,
    /// 원점이 앞서거나 갈라져 따라잡지 못했으면 충돌로 거부한다.
    /// </summary>
    private async Task<AcceptOriginSync> SyncWithOriginAsync(
        string repoPath, string targetBranch, string taskRef, int phaseNumber,
        List<string> warnings, CancellationToken ct)
    {
        // Null asks the origin measurement to work without a named branch when the branch is
        // unreadable or HEAD is detached.
        var branch = targetBranch == TurnAcceptance.UnreadableBranch || targetBranch == "HEAD" ? null : targetBranch;
        // The measurement uses the host's git runner directly and reports ahead and behind counts
        // plus fetch time.
        var sync = await worktreeProvisioner.OriginSyncFor(host.RunGitAsync).MeasureAsync(repoPath, branch, ct);
        switch (sync.Outcome)
        {
            // No remote is not a failure and adds no warning; the note only names the branch.
            case OriginSyncOutcome.NoRemote:
                return new AcceptOriginSync(Text("turn.note.accept.origin#no.remote",
                    ("branch", sync.Branch)), FastForwarded: false);
            case OriginSyncOutcome.Unmeasured:
                // An unmeasured origin is tolerated with a warning, so accepts proceed when the
                // remote cannot be read.
                warnings.Add(Text("turn.warning.accept.origin.unmeasured", ("reason", sync.Reason), ("path", repoPath)));
                return new AcceptOriginSync(Text("turn.note.accept.origin#unmeasured"), FastForwarded: false);
            case OriginSyncOutcome.Level:
                return new AcceptOriginSync(Measured(sync), FastForwarded: false);
            // Only this outcome sets FastForwarded, which makes the caller recheck lane
            // containment and append the origin line to the summary.
            case OriginSyncOutcome.FastForwarded:
                return new AcceptOriginSync(
                    Measured(sync) + " " + Text("turn.note.accept.origin#fast.forwarded",
                        ("branch", sync.Branch), ("behind", sync.Behind)),
                    FastForwarded: true);
            // Every other outcome blocks the accept; a positive ahead count means local commits
            // exist too, so the diverged wording also reports it.
            default:
                // 원점이 앞섬·갈림 — 수락하지 않는다.
                var blocker = sync.Ahead > 0
                    ? Text("turn.accept.origin.behind#diverged",
                        ("taskRef", taskRef), ("phaseNumber", phaseNumber), ("branch", sync.Branch), ("path", repoPath),
                        ("behind", sync.Behind), ("ahead", sync.Ahead), ("blocker", sync.Reason))
                    : Text("turn.accept.origin.behind",
                        ("taskRef", taskRef), ("phaseNumber", phaseNumber), ("branch", sync.Branch), ("path", repoPath),
                        ("behind", sync.Behind), ("blocker", sync.Reason));
                throw ConductorException.Conflict("turn.accept.origin.behind", blocker);
        }
    }

    /// <summary>원점 측정 결과 한 줄.</summary>
    private static string Measured(OriginSync sync) => Text("turn.note.accept.origin#measured",
        ("branch", sync.Branch), ("behind", sync.Behind), ("ahead", sync.Ahead), ("ms", sync.FetchMs));

    /// <summary>
    /// Positional order matters here, since MoveAcceptedAsync deconstructs it into locals by
    /// position.
    /// </summary>
    private sealed record AcceptTarget(
        PhaseDetail Phase,
        PhaseTaskContext Ctx,
        string TaskRef,
        TurnAcceptanceVerdict Verdict,
        string RepoPath,
        string AppKey,
        string RepoRoot,
        string LaneCommit,
        bool? HasCheckpoint);

    /// <summary>이 Phase 를 다른 Phase 가 실어 날랐으면 그 줄을 돌려준다.</summary>
    private async Task<TurnResolutionView?> CarriedByAsync(
        int taskNumber, int phaseNumber, string repoPath, CancellationToken ct)
    {
        // The carriage lookup consults the ledger and git for this phase's recorded resolution in
        // the repository.
        var carried = await new TurnCarriage(ledger, RunGitAsync)
            .CarriedByAsync(taskNumber, phaseNumber, repoPath, ct);
        if (carried is null) return null;
        var resolution = carried;
        // Commits are shortened to at most ten characters for the note.
        return TurnResolutionView.Of(resolution, Text("turn.accept.resolution#carried.by",
            ("original", phaseNumber), ("resolution", carried.ResolutionPhase), ("commit", Short(carried.CarriedCommit)), ("originalCommit", Short(carried.OriginalCommit))));
    }

    /// <summary>이 수락으로 실어 나른 해소를 원장에 적고 줄과 함께 돌려준다.</summary>
    private TurnResolutionView? MarkCarried(int taskNumber, string taskRef, int phaseNumber, string laneCommit)
    {
        // Without a recorded resolution for this phase, nothing is written to the ledger.
        var resolution = ledger.FindResolution(taskNumber, phaseNumber);
        if (resolution is null) return null;
        // The ledger marks the resolution carried by this lane commit, timestamped from the
        // injected clock in UTC.
        ledger.MarkResolutionCarried(taskNumber, phaseNumber, laneCommit, clock.GetUtcNow());
        // The hold branch named in the note belongs to the original phase, not the phase being
        // accepted.
        var hold = new PhaseCommitOwner(taskRef, resolution.OriginalPhase).HoldBranch;
        // The view shows the carried commit even though the found resolution was read before it
        // was marked.
        var mark = resolution with { CarriedCommit = laneCommit };
        return TurnResolutionView.Of(mark, Text("turn.accept.resolution#carries",
            ("resolution", phaseNumber), ("original", resolution.OriginalPhase), ("originalCommit", Short(resolution.OriginalCommit)), ("count", resolution.ConflictedFiles.Count), ("hold", hold)));
    }

    /// <summary>방금 적은 운반 선언을 줄로 푼다.</summary>
    private static TurnResolutionView DeclaredView(PhaseResolution declared)
    {
        var resolution = declared;
        return TurnResolutionView.Of(resolution, Text("turn.accept.resolution#declared",
            ("original", resolution.OriginalPhase), ("resolution", resolution.ResolutionPhase), ("originalCommit", Short(resolution.OriginalCommit)), ("commit", Short(resolution.CarriedCommit)), ("base", Short(resolution.BaseCommit))));
    }

    /// <summary>운반 선언이 있는데 이미 들어가 있었다면 경고를 덧붙인다.</summary>
    private static AcceptTurnReport CarriedUnneeded(AcceptTurnReport moved, AcceptTurnRequest request)
    {
        // The warning is added only when the request declared a carrier; the phase was already in
        // place, so the declaration was not needed.
        return request.CarriedByPhase is { } carrying
            ? moved with
            {
                Warnings = [.. moved.Warnings,
                    Text("turn.warning.accept.carried.unneeded", ("carrying", carrying), ("phaseNumber", request.PhaseNumber))]
            }
            : moved;
    }

    /// <summary>
    /// Hashes of ten characters or fewer pass through unchanged; a 40-character hash keeps its
    /// first ten.
    /// </summary>
    private static string Short(string sha) => sha.Length <= 10 ? sha : sha[..10];
}
