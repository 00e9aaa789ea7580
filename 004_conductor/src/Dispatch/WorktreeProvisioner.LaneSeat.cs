/*
 * Seats a lane worktree on a base and supplies the git helpers around that step. SeatLaneAsync
 * reads the main repository's HEAD, the lane's HEAD and whether the lane is detached. It
 * reattaches a detached lane to its branch unless the request asks to detach, then logs the lane
 * commits missing from the main HEAD. It picks a base from them, warns about commits under that
 * base that belong to other tasks, and either detaches onto the base or returns the chosen source
 * line. The smaller helpers stash and re-apply dirty work, switch branches and then fast-forward,
 * read the sparse-checkout state, and resolve the sparse cone for a scope and area.
 */
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Commits;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

public sealed partial class WorktreeProvisioner
{
    /// <summary>Seridi tabanina oturtur: kopuk HEAD once dalina doner (detach istenmediyse), taban sahiplerden secilir,
    /// altindaki yabanci commit'ler uyarilir; detach isteginde agac tabana kopuk alinir.</summary>
    private async Task<LaneBaseResult> SeatLaneAsync(string worktreePath, string repoPath, LaneBaseRequest request, CancellationToken ct)
    {
        // lines gathers the report lines (the reattach note, then the base source); warnings
        // gathers notes from base picking and foreign-commit reporting, and both end up in the
        // returned LaneBaseResult.
        List<string> lines = [], warnings = [];
        // Without a readable main HEAD there is nothing to compare against, so the result is
        // marked unmeasured instead of throwing.
        if (await HeadAsync(repoPath, ct) is not { } mainHead)
            return Unmeasured(ConductorMessages.Text("turn.warning.lane.base.unmeasured#part.main.head", ("repo", repoPath)));
        // The detached check runs only once the lane HEAD was read, because || short-circuits;
        // failure of either read gives the same unmeasured result.
        if (await HeadAsync(worktreePath, ct) is not { } laneHead || await IsDetachedAsync(worktreePath, ct) is not { } detached)
            return Unmeasured(ConductorMessages.Text("turn.warning.lane.base.unmeasured#part.lane.head", ("worktree", worktreePath)));
        // Runs before the reattach below, so the reachability check sees the detached HEAD before
        // it moves.
        if (detached) await RequireDetachedWorkReachableAsync(worktreePath, ct);
        if (detached && !request.Detach)
        {
            (laneHead, var note) = await ReattachLaneBranchAsync(request, worktreePath, laneHead, ct);
            lines.Add(note);
            // Cleared so that DetachAsync is told the tree now sits on a branch.
            detached = false;
        }
        // The range laneHead ^mainHead lists lane commits not reachable from the main HEAD; for
        // example, with main at C1 and the lane at C3 on top of C1 and C2, it yields C2 and C3.
        if (await LogAsync(worktreePath, [laneHead, "^" + mainHead], ct) is not { } pending)
            return Unmeasured(ConductorMessages.Text("turn.warning.lane.base.unmeasured#part.log", ("worktree", worktreePath)), warnings);
        var (baseCommit, source) = await PickLaneBaseAsync(request, pending, mainHead, worktreePath, warnings, ct);
        // Runs after the base is chosen, because the foreign commits it reports are those under
        // that base.
        await ReportForeignBaseCommitsAsync(request, worktreePath, baseCommit, mainHead, ct, warnings);
        if (request.Detach)
            return await DetachAsync(worktreePath, laneHead, detached, baseCommit, source, mainHead, lines, warnings, ct);
        lines.Add(source);
        return new(lines, warnings);
    }

    /// <summary>Tabanin altindaki commit bu istegin gorevine ait degilse yabancidir.</summary>
    private static bool IsForeignBaseCommit(LaneCommit commit, LaneBaseRequest request)
        => commit.Owner?.NamesTask(request.TaskRef, request.TaskNumber) != true;

    /// <summary>
    /// Declared to return LaneBaseResult, but the body is a throw expression, so it never returns
    /// and can stand where a result is expected.
    /// </summary>
    private static LaneBaseResult BehindFail(string repoPath, int behind) => throw ConductorException.Conflict("turn.lane.base.behind",
        ConductorMessages.Text("turn.lane.base.behind#origin", ("path", repoPath), ("behind", behind)));

    /// <summary>
    /// Like BehindFail, but reports how many commits the repository is ahead.
    /// </summary>
    private static LaneBaseResult AheadFail(string repoPath, int ahead) => throw ConductorException.Conflict("turn.lane.base.behind",
        ConductorMessages.Text("turn.lane.base.behind#origin.diverged", ("path", repoPath), ("ahead", ahead)));

    /// <summary>
    /// A result with no lines and a single warning; the detail may be null.
    /// </summary>
    private static LaneBaseResult FetchWarn(string? detail)
        => new([], [ConductorMessages.Text("turn.warning.lane.base.origin.unmeasured", ("reason", detail))]);

    /// <summary>
    /// Callers read Success or ExitCode from the ProcessResult themselves.
    /// </summary>
    private Task<ProcessResult> GitAsync(string path, IReadOnlyList<string> args, CancellationToken ct)
        => _processRunner.RunAsync("git", args, path, ct: ct);

    /// <summary>
    /// An unreadable log becomes an empty list, so callers see no commits rather than a failure.
    /// </summary>
    private async Task<IReadOnlyList<LaneCommit>> CommitsAsync(string worktreePath, string from, string mainHead, CancellationToken ct)
        => await LogAsync(worktreePath, [from, "^" + mainHead], ct) ?? [];

    /// <summary>
    /// Only builds the exception; the caller throws it.
    /// </summary>
    private static ConductorException HoldFailed(string branch, LaneCommit tip, string detail) => ConductorException.Instrument("turn.lane.hold.failed",
        ConductorMessages.Text("turn.lane.hold.failed", ("branch", branch), ("tip", tip.Describe()), ("detail", detail)));

    /// <summary>Yabanci taban altinda geri alinabilecek hold dallarini not eder.</summary>
    private async Task RecoverHoldsAsync(string worktreePath, List<string> warnings, CancellationToken ct)
    {
        // When the listing fails, ListHoldsAsync has already added its own warning to this list,
        // and the loop has nothing to add.
        foreach (var hold in await ListHoldsAsync(worktreePath, warnings, ct))
            warnings.Add(ConductorMessages.Text("turn.note.lane.hold#recoverable", ("branch", hold.Owner.HoldBranch), ("tip", Short(hold.Tip))));
    }

    /// <summary>Kirli isi stash'e tasir; temizse null, degilse stash commit'i.</summary>
    private async Task<string?> CarryDirtyAsync(string worktreePath, string head, CancellationToken ct)
    {
        // A tree with no pending changes stashes nothing and returns null.
        if ((await PendingChangesAsync(worktreePath, ct)).Length == 0) return null;
        // The head and path in the message make this stash entry findable in the listing below.
        var mark = "conductor carry " + Short(head) + " " + worktreePath;
        var stashed = await GitAsync(worktreePath, ["stash", "push", "-m", mark], ct);
        // Each line is printed as "<sha> <subject>"; git stores a -m message in a subject ending
        // in ": " plus that message, which the match below relies on.
        var carrier = await GitAsync(worktreePath, ["stash", "list", "--format=%H %s"], ct);
        var entry = stashed.Success && carrier.Success
            ? Lines(carrier.Stdout).FirstOrDefault(l => l.EndsWith(": " + mark, StringComparison.Ordinal))
            : null;
        // Reached when either command failed or no entry matched; the error carries the stderr of
        // both commands.
        if (entry is null)
            throw ConductorException.Instrument("turn.lane.base.failed", ConductorMessages.Text("turn.lane.base.failed#carry",
                ("worktree", worktreePath), ("stderr", (stashed.Stderr + carrier.Stderr).Trim())));
        // The first field of the matched line is the full stash commit sha.
        return entry.Split(' ')[0];
    }

    private async Task PopDirtyAsync(string path, string carrier, CancellationToken ct)
    {
        // apply, unlike pop, leaves the stash entry in place, so the carried work still exists if
        // applying conflicts.
        var applied = await GitAsync(path, ["stash", "apply", carrier], ct);
        if (!applied.Success)
            throw ConductorException.Conflict("turn.lane.base.dirty", ConductorMessages.Text("turn.lane.base.dirty#carry",
                ("worktree", path), ("carrier", Short(carrier)), ("stderr", applied.Stderr.Trim())));
    }

    /// <summary>Kok altindaki adli serit agacini hedef dala gecirir.</summary>
    private async Task<(string Path, string Head)> AttachAsync(string? branch, string shortname, CancellationToken ct)
    {
        // The tree path is the root joined with shortname.
        var path = Path.Combine(RequireRoot(), shortname);
        // A null branch is rejected before git runs, since there is no branch to switch a detached
        // tree to.
        var switched = await GitAsync(path, ["switch", branch ?? throw ConductorException.Rejected("turn.lane.base.detached",
            ConductorMessages.Text("turn.lane.base.detached", ("worktree", path), ("head", "")))], ct);
        if (!switched.Success)
            throw ConductorException.Instrument("turn.lane.base.failed", ConductorMessages.Text("turn.lane.base.failed#reattach",
                ("worktree", path), ("branch", branch), ("exitCode", switched.ExitCode), ("stderr", switched.Stderr.Trim())));
        // An unreadable HEAD after the switch yields an empty string, not an error.
        return (path, await HeadAsync(path, ct) ?? string.Empty);
    }

    /// <summary>Agactaki dal; agac degilse null, kopuk HEAD'de bos.</summary>
    private async Task<string?> CurrentBranchAsync(string path, CancellationToken ct)
    {
        // .git is a file in a linked worktree and a directory in a main clone; if neither exists,
        // the path is not a git tree.
        var dotGit = Path.Combine(path, ".git");
        if (!File.Exists(dotGit) && !Directory.Exists(dotGit)) return null;
        var head = await GitAsync(path, ["symbolic-ref", "-q", "--short", "HEAD"], ct);
        // With -q, symbolic-ref exits 0 and prints the branch when one is checked out, and exits 1
        // when HEAD is detached; any other code means unknown.
        return head.ExitCode switch { 0 => head.Stdout.Trim(), 1 => string.Empty, _ => null };
    }

    /// <summary>
    /// Takes the worktree first and the repository second, the reverse of
    /// FastForwardFreshWorktreeAsync.
    /// </summary>
    public Task<string?> FastForwardToSourceAsync(string worktreePath, string repoPath, CancellationToken ct)
        => FastForwardFreshWorktreeAsync(repoPath, worktreePath, ct);

    private async Task<string?> SwitchBranchAsync(string path, string repoPath, string branch, CancellationToken ct)
    {
        var switched = await GitAsync(path, ["switch", branch], ct);
        if (!switched.Success)
            throw ConductorException.Instrument("worktree.switch.failed", ConductorMessages.Text("worktree.switch.failed",
                ("worktree", path), ("branch", branch), ("exitCode", switched.ExitCode), ("stderr", switched.Stderr.Trim())));
        // A failed switch throws, but a fast-forward that cannot apply only comes back as warning
        // text.
        return await FastForwardToSourceAsync(path, repoPath, ct);
    }

    private Task<string?> ApplySparseAsync(string path, string scope, PhaseArea? area, CancellationToken ct)
        => ApplyScopeToFreshWorktreeAsync(path, scope, area, ct);

    private async Task<bool> IsSparseAsync(string path, CancellationToken ct)
    {
        // --bool normalises values such as yes or 1 to "true"; an unset key makes git fail, which
        // reads as not sparse.
        var flag = await GitAsync(path, ["config", "--bool", "core.sparseCheckout"], ct);
        return flag.Success && flag.Stdout.Trim() == "true";
    }

    private async Task<IReadOnlyList<string>> SparseListAsync(string path, CancellationToken ct)
    {
        var listed = await GitAsync(path, ["sparse-checkout", "list"], ct);
        // A failed listing is treated as an empty cone.
        return listed.Success ? Lines(listed.Stdout) : [];
    }

    private static IReadOnlyDictionary<string, object?> SparseStep(string step, ProcessResult result, string path)
        => ErrorParams.Of(("step", step), ("exitCode", result.ExitCode), ("path", path), ("stderr", result.Stderr.Trim()));

    /// <summary>Kapsam ve alan icin seyrek koni: kapsam yoksa, alan yoksa ya da dosyada tanimsizsa Absence doludur;
    /// kapsam olup alan damgasi olmayan faz StampMissing'dir.</summary>
    private static ConeResolution ResolveCone(WorktreeScopesFile file, string source, string scope, PhaseArea? area)
    {
        // ConeResolution holds the cone, its paths, an absence note and a stamp-missing flag, in
        // that order.
        var cone = WorktreeScopesFile.ResolveConeScope(scope);
        // A scope with no cone by design gives an absence only, with the stamp flag false.
        if (WorktreeScopesFile.IsConelessByDesign(cone))
            return new(cone, [], ConductorMessages.Text("worktree.cone.absence#no.scope", ("scope", scope)), false);
        // A scoped phase with no area is the only case that sets StampMissing;
        // ApplyScopeToFreshWorktreeAsync turns it into a rejection.
        if (area is null)
            return new(cone, [], ConductorMessages.Text("worktree.cone.absence#no.stamp", ("scope", cone)), true);
        if (!area.HasRecord)
            return new(cone, [], ConductorMessages.Text("worktree.cone.absence#no.area", ("scope", cone)), false);
        WorktreeScopeMatch? match;
        // Only JSON, IO and access errors become an absence naming the source and the message; any
        // other exception propagates.
        try { match = file.Find(area); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            return new(cone, [], ConductorMessages.Text("worktree.cone.absence#unreadable", ("source", source), ("error", ex.Message)), false);
        }
        // No match and a match with no materialised paths both give the undeclared absence.
        var paths = match?.Entry.Materialized ?? [];
        return paths.Count == 0
            ? new(cone, [], ConductorMessages.Text("worktree.cone.absence#undeclared", ("area", area.Describe()), ("source", source)), false)
            : new(cone, paths, null, false);
    }
}
