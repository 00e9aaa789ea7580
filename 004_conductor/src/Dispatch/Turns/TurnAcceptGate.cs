/*
 * Runs the build gate for accepting a phase. Three legs, the lane commit, the pre-merge baseline
 * and the merge commit, are queued for measurement and tied together in an accept record.
 * WriteAcceptIntent stores a placeholder before the merge, and StartAcceptGateAsync either swaps
 * it for the record holding the legs' job ids or drops it when the plan is unmeasured. Reads and
 * reruns start from the first non-intent record the build service lists. Each evaluation rereads
 * the leg jobs and hands them to BuildVerdicts.ClassifyAccept.
 */
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Kabulun build kapisi: uretici (lane commit'i), taban (birlestirmeden onceki HEAD) ve sonuc (birlestirme
/// commit'i) ayni plana gore olculur; karar <see cref="BuildVerdicts.ClassifyAccept"/>'tan gelir. Kabul kaydi
/// birlestirmeden hemen once niyet olarak yazilir, kapi basladiginda bacaklarin isleriyle yenilenir.
/// </summary>
public sealed class TurnAcceptGate(DispatchBuildGate gate, BuildService builds, IBuildJobStore store,
    ITaskServerClient taskServer, ITurnLedger ledger, TimeProvider clock)
{
    // Fazin alani, dagitilan turunun defterdeki damgasidir.
    private PhaseArea? Area(int taskNumber, int phaseNumber) => ledger.FindPhaseArea(taskNumber, phaseNumber);

    /// <summary>
    /// Resolves the plan with no change list, using only the repo root and the phase area.
    /// </summary>
    public EffectiveBuildGate ResolveConfig(PhaseTaskContext ctx, PhaseDetail phase, string repoRoot) =>
        gate.Resolve(repoRoot, area: Area(ctx.TaskNumber, phase.Number));

    // Birlestirmeden sonra repo kok dizini birlestirme commit'indedir: plan oradan, birlestirmenin degisiklikleriyle okunur.
    public async Task<EffectiveBuildGate?> ResolveMergedConfigAsync(PhaseTaskContext ctx, PhaseDetail phase, string repoRoot,
        string? baselineCommit, string? mergeCommit, CancellationToken ct)
    {
        if (mergeCommit is null) return null;
        // Without a baseline commit there is nothing to diff against, so the change list stays
        // null.
        var changes = baselineCommit is null ? null : (await gate.ReadChangesAsync(repoRoot, baselineCommit, mergeCommit, ct)).Changes;
        return gate.Resolve(repoRoot, changes: changes, area: Area(ctx.TaskNumber, phase.Number));
    }

    public BuildAcceptRecord WriteAcceptIntent(PhaseTaskContext ctx, int phaseNumber, string taskRef, string laneCommit,
        string baselineCommit, List<string> warnings)
    {
        // The id is 'acc-' plus a 32-digit hex GUID; the result leg has an empty commit and the
        // merge-pending absence until the gate starts.
        var intent = new BuildAcceptRecord("acc-" + Guid.NewGuid().ToString("n"), ctx.Project, ctx.TaskNumber, phaseNumber,
            taskRef, clock.GetUtcNow(), new(laneCommit), new(baselineCommit), new("", Absence: "turn.accept.merge.pending"),
            Intent: true);
        store.InsertAccept(intent);
        return intent;
    }

    public void DiscardAcceptIntent(BuildAcceptRecord? intent, List<string> warnings)
    {
        if (intent is null) return;
        // Removing the intent is best effort: an expected failure becomes a warning that carries
        // the id, and any other exception propagates.
        try
        {
            store.DeleteAccept(intent.Id);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            warnings.Add(ConductorMessages.Text("turn.warning.accept.intent.discard", ("id", intent.Id), ("error", ex.Message)));
        }
    }

    // Kapi baslar: uc bacak olculmeye kuyruga girer, kabul kaydi bacaklarin isleriyle yazilir.
    public async Task<BuildGateEvaluation?> StartAcceptGateAsync(EffectiveBuildGate? config, PhaseTaskContext ctx,
        PhaseDetail phase, int phaseNumber, string taskRef, string repoRoot, string repoPath, string laneCommit,
        string? baselineCommit, string? mergeCommit, BuildAcceptRecord? intent, List<string> warnings, CancellationToken ct)
    {
        // No plan or no merge commit means no gate and a null evaluation, and the intent is left
        // in place.
        if (config is null || mergeCommit is null) return null;
        // An unmeasured plan starts no builds, drops the intent and returns the plan's own
        // evaluation.
        if (config.Unmeasured() is { } skipped)
        {
            DiscardAcceptIntent(intent, warnings);
            return skipped;
        }
        Task<BuildJobRecord> Start(string stage, string commit, string? baselineJobId) =>
            builds.StartMeasurementAsync(new BuildRequest(ctx.Project, ctx.App, phase.Scope, phase.Role, ctx.TaskNumber,
                phaseNumber, BuildTreeKind.Checkout, repoRoot, null, commit, taskRef,
                new BuildAcceptLink(stage, baselineJobId), baselineCommit, mergeCommit,
                Origin: new BuildRequestOrigin(BuildRequestOrigin.AcceptGate), Area: Area(ctx.TaskNumber, phaseNumber)), ct);
        // The legs start one after another. The result leg needs the baseline job's id for its
        // link, and without a baseline commit no baseline job is started.
        var producer = await Start(BuildAcceptLink.Uretici, laneCommit, null);
        var baseline = baselineCommit is null ? null : await Start(BuildAcceptLink.Taban, baselineCommit, null);
        var result = await Start(BuildAcceptLink.Sonuc, mergeCommit, baseline?.Id);
        // The record reuses the intent id when there is one; a missing baseline leg gets the
        // baseline-unread absence instead of a job.
        var record = new BuildAcceptRecord(intent?.Id ?? "acc-" + Guid.NewGuid().ToString("n"), ctx.Project, ctx.TaskNumber,
            phaseNumber, taskRef, clock.GetUtcNow(), new(laneCommit, producer.Id),
            baseline is null ? new("", Absence: "turn.accept.baseline.unread") : new(baselineCommit!, baseline.Id),
            new(mergeCommit, result.Id));
        // The intent is deleted before the insert because both records can carry the same id, so
        // the delete cannot remove the new record.
        DiscardAcceptIntent(intent, warnings);
        store.InsertAccept(record);
        return Evaluate(record);
    }

    public Task<AcceptGateReading> ReadAcceptGateAsync(ReadAcceptGateRequest request, CancellationToken ct)
    {
        // Latest throws not-found when only intents exist or there are no records; the work is
        // synchronous and wrapped in a completed task.
        var record = Latest(request.TaskNumber, request.PhaseNumber);
        return Task.FromResult(new AcceptGateReading(record.TaskRef ?? "", request.TaskNumber, request.PhaseNumber,
            record.Result.Commit, Evaluate(record)));
    }

    // Yeniden kosu: sonuc bacagi ayni birlestirme commit'inde yeniden olculur; uretici ve taban tasinir.
    public async Task<AcceptGateRerunReport> RerunAcceptGateAsync(RerunAcceptGateRequest request, CancellationToken ct)
    {
        var prior = Latest(request.TaskNumber, request.PhaseNumber);
        // The prior result job only supplies the repo path; without it the path is an empty
        // string.
        var priorJob = prior.Result.JobId is { } id ? builds.Get(id) : null;
        var phase = await taskServer.GetPhaseAsync(request.TaskNumber, request.PhaseNumber, ct);
        var ctx = phase.TaskContext;
        var result = await builds.StartMeasurementAsync(new BuildRequest(ctx.Project, ctx.App, phase.Scope, phase.Role,
            request.TaskNumber, request.PhaseNumber, BuildTreeKind.Checkout, priorJob?.Request.RepoPath ?? "", null,
            prior.Result.Commit, prior.TaskRef, new BuildAcceptLink(BuildAcceptLink.Sonuc, prior.Baseline.JobId),
            prior.Baseline.Commit, prior.Result.Commit, Rerun: true, Origin: new BuildRequestOrigin(BuildRequestOrigin.AcceptGate),
            Area: Area(request.TaskNumber, request.PhaseNumber)), ct);
        // The copy keeps the producer and baseline legs and the other fields, and takes a fresh id
        // and time, the new result job, and RerunOf set to the prior id.
        var record = prior with
        {
            Id = "acc-" + Guid.NewGuid().ToString("n"), At = clock.GetUtcNow(),
            Result = new(prior.Result.Commit, result.Id), RerunOf = prior.Id,
        };
        store.InsertAccept(record);
        return new AcceptGateRerunReport(prior.TaskRef ?? "", request.TaskNumber, request.PhaseNumber, prior.Result.Commit,
            prior.Id, record.Id, [BuildAcceptLink.Sonuc], [BuildAcceptLink.Uretici, BuildAcceptLink.Taban], Evaluate(record));
    }

    /// <summary>
    /// Takes the first record that is not an intent, in ListAccepts order, and throws NotFound when
    /// there is none.
    /// </summary>
    private BuildAcceptRecord Latest(int taskNumber, int phaseNumber) =>
        builds.ListAccepts(taskNumber, phaseNumber).FirstOrDefault(r => !r.Intent)
        ?? throw ConductorException.NotFound("turn.accept.gate.none",
            ConductorMessages.Text("turn.accept.gate.none", ("task", taskNumber), ("phase", phaseNumber)));

    private BuildGateEvaluation Evaluate(BuildAcceptRecord record)
    {
        // A leg with no job id is passed as a null job alongside its absence code.
        BuildJobRecord? Job(BuildAcceptLeg leg) => leg.JobId is { } id ? builds.Get(id) : null;
        return BuildVerdicts.ClassifyAccept(new BuildAcceptJobs(Job(record.Producer), Job(record.Baseline), Job(record.Result),
            record.Producer.Absence, record.Baseline.Absence, record.Result.Absence, record.Intervening));
    }
}
