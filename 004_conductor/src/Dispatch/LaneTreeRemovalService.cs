using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// Delete a lane seat: every lane worktree (git tree + lane branch + PAT registry
/// record), then the seat record. Two parts, kept apart:
/// — orphan discovery/removal: <c>git worktree list</c> over the project's registered
/// clones; a lane worktree whose lane has no seat record in the project is a candidate.
/// A leftover is removed with its lane branch behind the SAME gates a seat removal would
/// pass, through the SAME removal path — committing nothing to the seats file. Refused
/// trees are reported as stable codes <c>lane.orphan.blocker.*</c>.
/// — seat removal (<see cref="RemoveLaneSeatAsync"/>, REST DELETE): ONE invocation
/// removes every worktree/branch in that PROJECT recorded for the lane name, the seat
/// record last. The seat record is re-read from the seats file on every invocation.
/// Every refusal is decided BEFORE anything is removed, for the WHOLE invocation: one
/// refused tree refuses the seat — seat intact. If a tree removal still fails AFTER
/// removals began (<c>lane.delete.tree.failed</c>), the failure carries the two lists it
/// split at. HTTP 409 carries distinct stable codes: <c>lane.delete.turn.open</c> — an
/// open turn still holds one of the seat's worktrees; the caller closes the turn and
/// retries; <c>lane.delete.tree.dirty</c> — a recorded worktree is dirty (git status
/// --porcelain): the caller commits the lane's work and asks for acceptance or
/// explicitly drops it; <c>lane.delete.tree.unaccepted</c> — the lane branch holds
/// commits absent from its source clone's HEAD: the caller accepts the work or drops the
/// branch deliberately. A missing tree dir with no trace in ANY registered clone is the
/// one case that proceeds without measurement, with a warning.
/// </summary>
public sealed class LaneTreeRemovalService
{
    private WorktreeProvisioner worktreeProvisioner = null!;
    private ILaneSeatStore laneSeats = null!;
    private ILaneTreeStore laneTrees = null!;
    private LaneTreeLock laneTreeLock = null!;
    private LaneTreeOccupants occupancy = null!;
    private LaneIdentityService identity = null!;
    private IProjectCheckoutStore? checkouts;
    private IHostApplicationLifetime? lifetime;
    private readonly ILogger log;

    public LaneTreeRemovalService(WorktreeProvisioner worktreeProvisioner,
                                  ILaneSeatStore laneSeats,
                                  ILaneTreeStore laneTrees,
                                  LaneTreeLock laneTreeLock,
                                  LaneTreeOccupants occupancy,
                                  LaneIdentityService identity,
                                  IProjectCheckoutStore? checkouts = null,
                                  IHostApplicationLifetime? lifetime = null,
                                  ILogger<LaneTreeRemovalService>? logger = null)
    {
        this.worktreeProvisioner = worktreeProvisioner;
        this.laneSeats = laneSeats;
        this.laneTrees = laneTrees;
        this.laneTreeLock = laneTreeLock;
        this.occupancy = occupancy;
        this.identity = identity;
        this.checkouts = checkouts;
        this.lifetime = lifetime;
        log = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<LaneTreeRemovalService>.Instance;
    }

    // Removals past the gate run on host shutdown's token, not the request's: a dropped
    // request does not abandon a half-removed seat; only the host stopping interrupts it.
    private CancellationToken Removal => lifetime?.ApplicationStopping ?? CancellationToken.None;

    // ---- seat removal (REST DELETE): one call removes every tree of the lane ----

    /// <summary>
    /// Remove the seat: every recorded lane worktree then the seat record. Before removing
    /// ANYTHING, every recorded tree of the seat's project under the lane name is checked
    /// for open turns holding it (<c>lane.delete.turn.open</c>, 409) and then measured —
    /// git status --porcelain + commits absent from the source clone's HEAD: a dirty one
    /// refuses with <c>lane.delete.tree.dirty</c> (409), an unaccepted one with
    /// <c>lane.delete.tree.unaccepted</c> (409) — seat, trees, branches and PAT records all
    /// intact either way. A missing worktree dir is measured against the registered clone
    /// that still knows it; with no trace in any registered clone the removal proceeds with
    /// a warning (<c>lane.delete.tree.untraced</c>).
    /// Only then, per tree, under the trees' locks: remove the worktree and lane branch,
    /// revoke the tree's PAT key, delete the registry record; only after ALL trees are
    /// gone is the seat record deleted from the seats file. Any tree removal failure after
    /// removals began ends in a partial-failure error carrying exactly which trees WERE
    /// removed and which remain.
    /// </summary>
    public async Task<LaneSeatRemoval> RemoveLaneSeatAsync(string project, string lane, CancellationToken cancellationToken)
    {
        var (seat, trees) = SeatRemovalSubject(project, lane);
        var locks = trees.Select(t => t.WorktreePath)
            .OrderBy(TurnWorktreeKey.Normalize, StringComparer.OrdinalIgnoreCase).ToList();
        var passed = false;
        try
        {
            return await InLaneTreesAsync(locks, 0, async () =>
            {
                var gate = await AssessSeatRemovalAsync(seat, trees, cancellationToken);
                if (gate.Refusal is { } refusal) throw refusal.ToException();
                passed = true;
                return await RemoveGatedSeatAsync(seat, gate);
            }, cancellationToken);
        }
        catch (ConductorException ex) when (!passed)
        {
            log.LogInformation("Yuva silinmedi {Project}/{Lane}: ret {Code}; hicbir sey silinmedi.", seat.Project, seat.Lane, ex.Code);
            throw;
        }
        catch (OperationCanceledException) when (!passed)
        {
            log.LogInformation("Yuva silme istegi kapi gecmeden iptal edildi {Project}/{Lane}; hicbir sey silinmedi.", seat.Project, seat.Lane);
            throw;
        }
    }

    // The removal itself: the gate passed and the lane-tree locks are held. A tree
    // removal failure carries the two lists (removed, remaining); a host stop is logged
    // and rethrown with the seat record in place.
    private async Task<LaneSeatRemoval> RemoveGatedSeatAsync(LaneSeat seat, LaneSeatRemovalGate gate)
    {
        var current = laneSeats.Load();
        var role = LaneRoleResolver.Resolve(current, seat.Project, seat.Lane).Role;
        var removals = new List<LaneTreeRemoval>();
        for (var index = 0; index < gate.Measured.Count; index++)
        {
            var measured = gate.Measured[index];
            try
            {
                removals.Add(await RemoveMeasuredTreeAsync(seat.Project, role, measured.Tree, measured.Measure, Removal));
            }
            catch (ConductorException ex) when (ex.Code == "lane.delete.tree.failed")
            {
                var remaining = gate.Measured.Skip(index).Select(m => m.Tree.WorktreePath).ToList();
                log.LogWarning(ex, "Yuva kismen kaldirildi {Project}/{Lane}: {Code}; kaldirilan agac {Removed}, yerinde kalan agac {Remaining}; yuva kaydi yerinde.", seat.Project, seat.Lane, ex.Code, removals.Count, remaining.Count);
                throw PartialRemoval(seat, ex, removals, remaining);
            }
            catch (OperationCanceledException oce)
            {
                log.LogWarning(oce, "Yuva kaldirmasi host durmasiyla kesildi {Project}/{Lane}: kaldirilan agac {Removed}, yerinde kalan agac {Remaining}; yuva kaydi yerinde.", seat.Project, seat.Lane, removals.Count, gate.Measured.Count - index);
                throw;
            }
        }
        if (!laneSeats.Delete(seat.Project, seat.Lane))
        {
            log.LogWarning("Yuva kaydi silinemedi {Project}/{Lane}: lane.seat.not.found; kaldirilan agac {Removed}.", seat.Project, seat.Lane, removals.Count);
            throw ConductorException.NotFound("lane.seat.not.found", $"'{seat.Project}/{seat.Lane}' yuva kaydi yok.");
        }
        log.LogInformation("Yuva silindi {Project}/{Lane}: kaldirilan agac {Removed}, uyari {Warnings}.", seat.Project, seat.Lane, removals.Count, gate.WarningTexts.Count);
        return new LaneSeatRemoval(seat.Project, seat.Lane, removals, gate.WarningTexts);
    }

    // One recorded worktree measured against its lane branch. A dir on disk: measured
    // against the repo the worktree itself belongs to. The dir is gone: a registered
    // clone that still knows the worktree or its branch is measured instead. A dir gone
    // with no trace in ANY registered clone: nothing to measure — an untraced measure,
    // the caller warns.
    private async Task<LaneTreeMeasure> MeasureRecordedTreeAsync(string project, string worktreePath,
                                                                 string branch, CancellationToken cancellationToken)
    {
        if (Directory.Exists(worktreePath))
        {
            var repo = await worktreeProvisioner.LaneTreeRepoAsync(worktreePath, cancellationToken);
            return await worktreeProvisioner.MeasureLaneTreeAsync(repo, worktreePath, branch, cancellationToken);
        }
        if (checkouts is null)
            throw ConductorException.Instrument("lane.delete.tree.unmeasured",
                $"Yuva silinmedi: '{worktreePath}' dizini yok ve proje klon listesi bagli degil; agacin deposu olculemedi.",
                inner: null,
                ErrorParams.Of(("where", worktreePath), ("detail", "dizin yok ve proje klon listesi bagli degil")));
        var clones = checkouts.ListFor(project).Select(c => c.Path).ToList();
        return await worktreeProvisioner.LocateGoneLaneTreeAsync(clones, worktreePath, branch, cancellationToken) is { } clone
            ? await worktreeProvisioner.MeasureLaneTreeAsync(clone, worktreePath, branch, cancellationToken)
            : WorktreeProvisioner.Untraced(worktreePath, branch);
    }

    /// <summary>
    /// One tree's removal (the gates passed): the worktree and lane branch first; then,
    /// when the registry record carries a key id, the PAT key is revoked for the role;
    /// then the registry record is removed. A branch the tree was checked out on other
    /// than its lane branch is reported as moved.
    /// </summary>
    private async Task<LaneTreeRemoval> RemoveMeasuredTreeAsync(string project, string role, LaneTree? record,
                                                                LaneTreeMeasure measure, CancellationToken cancellationToken)
    {
        var removed = await worktreeProvisioner.RemoveLaneTreeAsync(measure, cancellationToken);
        var keys = record?.KeyId is { Length: > 0 } keyId
            ? await identity.RevokeKeyAsync(project, role, keyId, cancellationToken)
            : null;
        laneTrees.Remove(measure.WorktreePath);
        var moved = measure.CurrentBranch is { } parkedBranch
                    && !string.Equals(parkedBranch, measure.LaneBranch, StringComparison.Ordinal)
            ? parkedBranch
            : null;
        return new LaneTreeRemoval(measure.WorktreePath, removed.TreeRemoved,
            measure.LaneBranch, removed.BranchDeleted, removed.BranchKeptText,
            OtherBranch: moved, keys);
    }

    // Distinct warnings across the trees' measurements, order kept, repeats dropped: a
    // multi-tree removal must not report the same finding twice.
    private static void AddDistinct(List<CodedText> warnings, IEnumerable<CodedText> added)
    {
        foreach (var warning in added)
            if (!warnings.Any(w => string.Equals(w.Text, warning.Text, StringComparison.Ordinal))) warnings.Add(warning);
    }

    // The mid-invocation failure: the original code and message kept, plus the lists the
    // operator would otherwise have to re-measure their disks to learn.
    private static ConductorException PartialRemoval(LaneSeat seat, ConductorException failure,
                                                     IReadOnlyList<LaneTreeRemoval> removed, IReadOnlyList<string> remaining)
    {
        var removedPaths = removed.Select(r => r.Path).ToList();
        return new ConductorException(
            failure.Code, failure.Kind,
            $"'{seat.Project}/{seat.Lane}' yuvasi silinmedi: {failure.Message} " +
            $"Bu istekte kaldirilan agaclar ({removedPaths.Count}): {Names(removedPaths)}. " +
            $"Yerinde kalan agaclar ({remaining.Count}): {Names(remaining)}. " +
            "Yuva kaydi yerinde; yeniden silme yalniz kalan agaclari olcer.",
            failure)
        {
            Extensions = new Dictionary<string, object>(failure.Extensions ?? new Dictionary<string, object>())
            {
                ["removed"] = removedPaths,
                ["remaining"] = remaining
            }
        };
    }

    private static string Names(IReadOnlyList<string> paths) => paths.Count == 0 ? "yok" : string.Join("; ", paths);

    // Nested lane-tree locks: every tree's own exclusion, taken in the given order.
    private Task<T> InLaneTreesAsync<T>(IReadOnlyList<string> paths, int index, Func<Task<T>> action, CancellationToken ct)
    {
        if (index == paths.Count) return action();
        return laneTreeLock.RunAsync(paths[index], () => InLaneTreesAsync(paths, index + 1, action, ct), ct);
    }

    // ---- seatless leftovers: lane worktrees whose lane has no seat record ----

    // Every given clone is scanned for lane worktrees without a seat record in the
    // project; each is assessed against the removal gates. The clones' hold branches are
    // listed alongside.
    public async Task<OrphanTreeInventory> InventoryOrphanTreesAsync(string project, IReadOnlyList<string> clones,
                                                                     CancellationToken cancellationToken)
    {
        var warnings = new List<CodedPart>();
        var candidates = await OrphanCandidatesAsync(project, clones, warnings, cancellationToken);
        var trees = new List<OrphanLaneTree>();
        foreach (var (clone, entry) in candidates)
        {
            var (tree, _) = await AssessOrphanAsync(project, clone, entry, warnings, cancellationToken);
            trees.Add(tree);
        }
        var holds = new List<(string Clone, HoldBranchState Hold)>();
        foreach (var clone in clones)
        {
            try { holds.AddRange((await worktreeProvisioner.ListHoldBranchesAsync(clone, cancellationToken)).Select(h => (clone, h))); }
            catch (ConductorException ex) { warnings.Add(ErrorPart("warnings", null, ex)); }
        }
        return new OrphanTreeInventory(project, clones, trees, holds, warnings);
    }

    // Removal: the SAME blocker+gate evaluation, re-derived AFTER taking each candidate's
    // tree lock — never a blind delete.
    public async Task<OrphanTreeCleanup> CleanOrphanTreesAsync(string project, IReadOnlyList<string> clones,
                                                               CancellationToken cancellationToken)
    {
        var warnings = new List<CodedPart>();
        var candidates = await OrphanCandidatesAsync(project, clones, warnings, cancellationToken);
        var removed = new List<LaneTreeRemoval>();
        var kept = new List<OrphanLaneTree>();
        try
        {
            foreach (var (clone, entry) in candidates)
                await laneTreeLock.RunAsync(entry.Path, async () =>
                {
                    var (tree, measure) = await AssessOrphanAsync(project, clone, entry, warnings, cancellationToken);
                    if (!tree.Removable || measure is null)
                    {
                        kept.Add(tree);
                        return false;
                    }
                    var record = laneTrees.Find(entry.Path);
                    try { removed.Add(await RemoveMeasuredTreeAsync(project, OrphanRole(project, entry.Lane, record), record, measure, Removal)); return true; }
                    catch (ConductorException ex) when (ex.Code == "lane.delete.tree.failed")
                    {
                        log.LogWarning(ex, "Yetim agac kaldirilamadi {Project} {Path}: {Code}; agac yerinde.", project, entry.Path, ex.Code);
                        var extensions = ex.Extensions ?? new Dictionary<string, object>();
                        kept.Add(tree with
                        {
                            BlockerParts = [CodedText.Of("lane.orphan.blocker.remove.failed", ex.CodedMessage,
                                ("path", extensions.GetValueOrDefault("path")!),
                                ("exitCode", extensions.GetValueOrDefault("exitCode")!),
                                ("stderr", extensions.GetValueOrDefault("stderr")!)).Part("blockers")]
                        });
                        return false;
                    }
                }, cancellationToken);
        }
        catch (OperationCanceledException oce)
        {
            log.LogWarning(oce, "Yetim agac temizligi kesildi {Project}: kaldirilan agac {Removed}, yerinde kalan agac {Kept}, olculmeyen aday {Unvisited}.", project, removed.Count, kept.Count, candidates.Count - removed.Count - kept.Count);
            throw;
        }
        log.LogInformation("Yetim agac temizligi {Project}: kaldirilan agac {Removed}, yerinde kalan agac {Kept} (engel kodlari: {Codes}).", project, removed.Count, kept.Count, string.Join(", ", kept.SelectMany(t => t.BlockerParts).Select(p => p.Code).Distinct(StringComparer.Ordinal)));
        return new OrphanTreeCleanup(project, removed, kept, warnings);
    }

    // The role stamped on the tree's registry record wins; without one, the role is
    // resolved from the seats file.
    private string OrphanRole(string project, string lane, LaneTree? record) =>
        record?.Stamp?.Role is { Length: > 0 } role ? role : LaneRoleResolver.Resolve(laneSeats.Load(), project, lane).Role;

    private async Task<IReadOnlyList<(string Clone, LaneWorktreeEntry Entry)>> OrphanCandidatesAsync(
        string project, IReadOnlyList<string> clones, List<CodedPart> warnings, CancellationToken cancellationToken)
    {
        if (clones.Count == 0)
            warnings.Add(CodedText.Of("lane.orphan.warning.no.clones",
                $"{project} projesi icin kayitli klon yok; yetim agac aranmadi.",
                ("project", project)).Part("warnings"));
        var seats = laneSeats.Load();
        var candidates = new List<(string, LaneWorktreeEntry)>();
        foreach (var clone in clones)
            try
            {
                candidates.AddRange((await worktreeProvisioner.ListLaneWorktreesAsync(clone, cancellationToken))
                    .Where(e => seats.Find(project, e.Lane) is null)
                    .Select(e => (Clone: clone, Entry: e)));
            }
            catch (ConductorException ex) { warnings.Add(ErrorPart("warnings", null, ex)); }
        return candidates;
    }

    // The conductor's error into a report part: Text = the exception's composed message.
    private static CodedPart ErrorPart(string slot, string? subject, ConductorException ex) =>
        CodedPart.Of(slot, subject, CodedError.From(ex), ex.CodedMessage);

    private async Task<(OrphanLaneTree Tree, LaneTreeMeasure? Measure)> AssessOrphanAsync(
        string project, string clone, LaneWorktreeEntry entry, List<CodedPart> warnings, CancellationToken cancellationToken)
    {
        var branch = PrepareOrchestrator.BranchName(entry.AppKey, entry.Lane);
        var blockers = new List<CodedPart>();
        if (laneSeats.Load().Find(project, entry.Lane) is not null)
            blockers.Add(CodedText.Of("lane.orphan.blocker.seat.exists",
                $"'{project}/{entry.Lane}' yuva kaydi var; agac yuvaya aittir (silme DELETE /lanes/{project}/{entry.Lane}).",
                ("project", project), ("lane", entry.Lane)).Part("blockers"));
        if (entry.Locked)
            blockers.Add(CodedText.Of("lane.orphan.blocker.locked",
                "agac git kilidinde (git worktree lock); kilit bilincli olarak acilmadan kaldirilmaz.").Part("blockers"));
        var turns = (IReadOnlyList<string>)Array.Empty<string>();
        try
        {
            var (occupants, occupantWarnings) = await occupancy.ReadAsync(entry.Path, cancellationToken);
            foreach (var warning in occupantWarnings.Where(w => !warnings.Any(x => string.Equals(x.Text, w.Text, StringComparison.Ordinal))))
                warnings.Add(warning.Part("warnings"));
            turns = occupants.Select(o => o.Describe).ToList();
            if (turns.Count > 0)
                blockers.Add(CodedText.Of("lane.orphan.blocker.turns", "agaci tutan tur var (" + string.Join("; ", turns) + "); once close_turn.", ("turns", turns.ToArray())).Part("blockers"));
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            blockers.Add(CodedPart.Of("blockers", "turn.gate", CodedError.From(ex), "acik tur kapisi olculemedi: " + ConductorException.Describe(ex)));
        }
        LaneTreeMeasure? measure = null;
        try
        {
            measure = await worktreeProvisioner.MeasureLaneTreeAsync(clone, entry.Path, branch, cancellationToken);
            if (measure.Dirty.Length > 0)
                blockers.Add(CodedText.Of("lane.orphan.blocker.dirty", "agac kirli (git status --porcelain):\n" + measure.Dirty, ("dirty", WorktreeProvisioner.Lines(measure.Dirty))).Part("blockers"));
            if (measure.Unaccepted.Count > 0)
                blockers.Add(CodedText.Of("lane.orphan.blocker.unaccepted", "klonun HEAD'inde olmayan commit var (" + string.Join("; ", measure.Unaccepted) + ").", ("unaccepted", measure.Unaccepted.ToArray())).Part("blockers"));
        }
        catch (ConductorException ex) when (ex.Code == "lane.delete.tree.unmeasured")
        {
            blockers.Add(ErrorPart("blockers", null, ex));
        }
        var tree = new OrphanLaneTree(entry.Path, clone, entry.AppKey, entry.Lane, branch,
            measure?.Exists ?? !entry.Prunable,
            CurrentBranch: measure?.CurrentBranch ?? entry.Branch,
            Head: measure?.Head ?? entry.Head, entry.Locked,
            Dirty: measure?.Dirty ?? "",
            Unaccepted: measure?.Unaccepted ?? Array.Empty<string>(),
            Turns: turns, BlockerParts: blockers);
        return (tree, measure);
    }

    /// <summary>
    /// Non-mutating re-check for client intent: the same open-turn and git-state gates as
    /// delete, without touching worktrees, branches, records or locks. A tree with no trace
    /// remains a warning; an unmeasurable tree refuses with its real failure.
    /// </summary>
    public async Task<LaneSeatRemovalGate> PreviewLaneSeatRemovalAsync(string project, string lane,
                                                                       CancellationToken cancellationToken)
    {
        var (seat, trees) = SeatRemovalSubject(project, lane);
        return await AssessSeatRemovalAsync(seat, trees, cancellationToken);
    }

    private (LaneSeat Seat, IReadOnlyList<LaneTree> Trees) SeatRemovalSubject(string project, string lane)
    {
        var seat = laneSeats.Load().Find(project, lane)
            ?? throw ConductorException.NotFound("lane.seat.not.found", $"'{project}/{lane}' yuva kaydi yok.");
        var trees = laneTrees.List(seat.Project)
            .Where(t => string.Equals(t.Lane, seat.Lane, StringComparison.OrdinalIgnoreCase)).ToList();
        return (seat, trees);
    }

    private async Task<LaneSeatRemovalGate> AssessSeatRemovalAsync(LaneSeat seat, IReadOnlyList<LaneTree> trees,
                                                                   CancellationToken cancellationToken)
    {
        var warnings = new List<CodedText>();
        var measured = new List<LaneSeatTreeGate>();
        foreach (var tree in trees)
        {
            var (occupants, occupantWarnings) = await occupancy.ReadAsync(tree.WorktreePath, cancellationToken);
            AddDistinct(warnings, occupantWarnings);
            if (occupants.Count > 0)
            {
                var refusedBy = occupants.Select(o => o.Describe).ToArray();
                return new LaneSeatRemovalGate(seat, measured, ConductorError.Conflict(LaneDeleteTurnOpenCode,
                    $"'{seat.Project}/{seat.Lane}' yuvasi silinmedi: '{tree.WorktreePath}' agacini tutan tur var " +
                    $"({string.Join("; ", refusedBy)}). Yuva, agac ve serit dali yerinde. " +
                    "Care: turu close_turn ile kapat, sonra yeniden sil.") with
                { Extensions = ErrorParams.Of(("worktree", tree.WorktreePath), ("occupants", refusedBy)) }, warnings);
            }
        }
        foreach (var tree in trees)
        {
            var branch = PrepareOrchestrator.BranchName(AppPathResolver.BuildKey(seat.Project, tree.App, tree.Module), seat.Lane);
            LaneTreeMeasure measure;
            try { measure = await MeasureRecordedTreeAsync(seat.Project, tree.WorktreePath, branch, cancellationToken); }
            catch (ConductorException ex) when (ex.Code == "lane.delete.tree.unmeasured")
            {
                return new LaneSeatRemovalGate(seat, measured, ex.Error, warnings); // held answer — the seat stands
            }
            measured.Add(new LaneSeatTreeGate(tree, branch, measure));
            var refusal = Refusal(seat, measure);
            if (refusal is not null) return new LaneSeatRemovalGate(seat, measured, refusal, warnings);
            if (measure.RepoPath is null)
                warnings.Add(CodedText.Of("lane.delete.tree.untraced",
                    $"'{tree.WorktreePath}' dizini yok ve {seat.Project} projesinin kayitli klonlarinin hicbirinde " +
                    $"agacin git kaydi ya da {branch} dali yok; yalniz agac kaydi ve PAT islendi.",
                    ("worktree", tree.WorktreePath), ("project", seat.Project), ("branch", branch)));
        }
        return new LaneSeatRemovalGate(seat, measured, null, warnings);
    }

    // Dirty or unaccepted work refuses the removal: nothing is dropped silently.
    private static ConductorError? Refusal(LaneSeat seat, LaneTreeMeasure measure)
    {
        if (measure.Dirty.Length > 0)
            return ConductorError.Conflict(LaneDeleteDirtyCode,
                $"'{seat.Project}/{seat.Lane}' yuvasi silinmedi: '{measure.WorktreePath}' agaci kirli (git status --porcelain):\n{measure.Dirty}\nYuva, agac ve serit dali yerinde. Care: isi fazin onekiyle commit'le ve kabul ettir ya da " +
                "bilincli olarak at, sonra yeniden sil.") with
            { Extensions = ErrorParams.Of(("worktree", measure.WorktreePath), ("dirty", WorktreeProvisioner.Lines(measure.Dirty))) };
        if (measure.Unaccepted.Count > 0)
            return ConductorError.Conflict(LaneDeleteUnacceptedCode,
                $"'{seat.Project}/{seat.Lane}' yuvasi silinmedi: kaynak klonun HEAD'inde olmayan commit var " +
                $"({string.Join("; ", measure.Unaccepted)}; kaynak {measure.RepoPath}). Yuva, agac ve serit dali yerinde. " +
                "Care: isi kabul ettir (accept_turn) ya da dali bilincli olarak elle kaldir, sonra yeniden sil.") with
            { Extensions = ErrorParams.Of(("unaccepted", measure.Unaccepted.ToArray()), ("repo", measure.RepoPath!)) };
        return null;
    }

    public const string LaneDeleteTurnOpenCode = "lane.delete.turn.open";
    public const string LaneDeleteDirtyCode = "lane.delete.tree.dirty";
    public const string LaneDeleteUnacceptedCode = "lane.delete.tree.unaccepted";
}
