/*
 * Covers the service's store reads, job start, record writes and WSL helpers. Get and List first
 * retry any final records the store refused before, and queued jobs get their live queue position.
 * StartCore, called under shareGate, either attaches a request to an existing job with the same
 * measurement identity or inserts a new queued job whose queued work runs RunCoreAsync. Expected
 * store failures are logged and swallowed; refused final records stay in unwrittenFinals until a
 * later read writes them. The WSL helpers probe for dotnet inside WSL, count steps as not run when
 * it is missing, and keep one held wsl process per job.
 */
using System.Runtime.InteropServices;
using PriroTec.AgentCli;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>BuildService'in depo okumalari, is baslatma, kayit yazimi ve WSL kolu yardimcilari.</summary>
public sealed partial class BuildService : IShutdownDrain
{
    /// <summary>
    /// Dependency step names start with this prefix, and WslProbeStep is built from it.
    /// </summary>
    private const string DependencyStepPrefix = "deps:";
    private const string VitestReportFile = "vitest-report.json";
    private const string WslProbeStep = DependencyStepPrefix + "wsl-dotnet-probe";
    /// <summary>
    /// Used in RunCoreAsync as the log field, the note prefix and the coded-error code for a
    /// faulted Running transition.
    /// </summary>
    private const string RunningTransitionFaultCode = "build.running.transition.faulted";

    /// <summary>Olcum kimligine giren platform: calisma zamani tanimlayicisi (win-x64 ...).</summary>
    private static string CurrentPlatform => RuntimeInformation.RuntimeIdentifier;

    private static string StoppedNote => ConductorMessages.Text("build.note.conductorShutdown");

    /// <summary>
    /// scope is appended directly to the message with no separator; a null scope adds nothing.
    /// </summary>
    public static ConductorException NotFound(string id, string? scope = null) =>
        ConductorException.NotFound("build.not.found", ConductorMessages.Text("build.not.found", ("id", id)) + scope);

    // --- Depo okumalari ------------------------------------------------------

    public BuildJobRecord? Get(string id)
    {
        // Flushing first means a final record held in memory reaches the store before this read.
        FlushUnwrittenFinals();
        return store.Get(id) is { } job ? WithPosition(job) : null;
    }

    public BuildJobPage List(BuildJobFilter filter, int offset, int limit)
    {
        FlushUnwrittenFinals();
        var page = store.List(filter, offset, limit);
        return page with { Jobs = [.. page.Jobs.Select(WithPosition)] };
    }

    /// <summary>
    /// Unlike Get and List, this and the reads below do not flush unwritten finals first.
    /// </summary>
    public IReadOnlyList<BuildJobRecord> FindByAddress(int taskNumber, int phaseNumber, string? commit = null) =>
        [.. store.FindByAddress(taskNumber, phaseNumber, commit).Select(WithPosition)];

    public IReadOnlyList<BuildAcceptRecord> ListAccepts(int taskNumber, int phaseNumber) => store.ListAccepts(taskNumber, phaseNumber);

    public IReadOnlyList<BuildLaneTreeRequest> ListLatestByLaneTree() => store.ListLatestByLaneTree();

    public IReadOnlyList<BuildJobRequestRow> ListRequestRows(string jobId) => store.ListRequestRows(jobId);

    public IReadOnlyList<BuildJobRequester> ListRequests(string jobId) => store.ListRequests(jobId);

    /// <summary>Is bitene dek bekler (saniyede bir okur); bulunmayan is icin null.</summary>
    public async Task<BuildJobRecord?> WaitAsync(string jobId, CancellationToken ct)
    {
        // Polls through Get, and so flushes, once a second until Done. A null from Get also ends
        // the loop, so an unknown id returns null; cancellation surfaces from Task.Delay.
        while (Get(jobId) is { Status: not BuildJobStatus.Done })
        {
            await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        }
        return Get(jobId);
    }

    /// <summary>
    /// Only queued jobs get a position; other statuses come back unchanged.
    /// </summary>
    private BuildJobRecord WithPosition(BuildJobRecord job) =>
        job.Status == BuildJobStatus.Queued ? job with { QueuePosition = queue.PositionOf(job.Id) } : job;

    // --- Baslatma ------------------------------------------------------------

    /// <summary>Adlanan commit'in dogrulama (kabul kapisinda kabul) agacinda olcumu.</summary>
    public async Task<BuildJobRecord> StartMeasurementAsync(BuildRequest request, CancellationToken cancellationToken)
    {
        // Any kind but Lane is accepted here, and identity is resolved outside the lock because it
        // awaits.
        Validate(request);
        if (request.TreeKind == BuildTreeKind.Lane)
        {
            throw TreeKindInvalid(ConductorMessages.Text("build.tree.kind.invalid#verify"));
        }
        var (identity, identityFailure) = await ResolveIdentityAsync(request, cancellationToken).ConfigureAwait(false);
        lock (shareGate)
        {
            return StartCore(request, identity, identityFailure);
        }
    }

    private static void Validate(BuildRequest request)
    {
        // Only the first missing field is reported. For example, a Lane request with a blank
        // project and a blank laneTreePath is rejected for "project". laneTreePath is required
        // only for Lane, and commit only for other kinds.
        var missing = string.IsNullOrWhiteSpace(request.Project) ? "project"
            : string.IsNullOrWhiteSpace(request.App) ? "app"
            : string.IsNullOrWhiteSpace(request.RepoPath) ? "repoPath"
            : request.TreeKind == BuildTreeKind.Lane && string.IsNullOrWhiteSpace(request.LaneTreePath) ? "laneTreePath"
            : request.TreeKind != BuildTreeKind.Lane && string.IsNullOrWhiteSpace(request.Commit) ? "commit"
            : null;
        if (missing is not null)
        {
            throw ConductorException.Rejected("build.request.invalid",
                ConductorMessages.Text("build.request.invalid", ("field", missing)));
        }
    }

    private static ConductorException TreeKindInvalid(string message) =>
        ConductorException.Rejected("build.tree.kind.invalid", message);

    /// <summary>Bir olcum kimligi bir kez olculur ve paylasilir: ayni kimligin en yeni isi acikken ya da hukum
    /// vermisken istek o ise eklenir; yalniz kirmizi hukum yeniden kosum istenince yeniden olculur.
    /// Olcum isleri (prob, eski kod) paylasilmaz: her istek yeni istir. <see cref="shareGate"/> altinda cagrilir.</summary>
    private BuildJobRecord StartCore(BuildRequest request, BuildMeasurementIdentity? identity, CodedText? identityFailure)
    {
        var now = DateTimeOffset.UtcNow;
        // Only Normal requests with an identity can share, and only the first stored job for that
        // key is considered. An open prior always shares. A measured, done prior shares unless a
        // rerun was asked for and it did not pass, so a rerun of a passed job still attaches. An
        // unmeasured prior never shares.
        if (identity is not null && request.Kind == BuildMeasurementKind.Normal && store.FindByMeasurement(identity.Key).FirstOrDefault() is { } prior
            && (prior.Status != BuildJobStatus.Done
                || prior.Measured && (!request.Rerun || prior.Outcome == BuildGateOutcome.Passed)))
        {
            store.AddRequest(prior.Id, request, now);
            return WithPosition(prior);
        }
        // "N" formatting gives 32 hex digits with no hyphens.
        var id = Guid.NewGuid().ToString("N");
        var record = new BuildJobRecord(id, request, BuildJobStatus.Queued, TreePathOf(request, id), now,
            Identity: identity, IdentityAbsence: identityFailure?.Text, IdentityAbsenceCode: identityFailure?.Code,
            IdentityAbsenceParams: identityFailure?.Params);
        store.Insert(record);
        // Kosum kabul kaydi yazilana dek bekler (kilit cagiranda), sonra son kaydi okur.
        var admission = queue.Enqueue(id, record.TreePath, () =>
        {
            BuildJobRecord queued;
            lock (shareGate) queued = store.Get(id) ?? record;
            return RunCoreAsync(queued);
        }, request.Accept is not null);
        // The admission is stored with the record, and the returned copy also carries its queue
        // position.
        record = record with { Admission = admission };
        store.UpdateProgress(record);
        return record with { QueuePosition = admission.Position };
    }

    /// <summary>
    /// Probe and old-code jobs get their own tree keyed by job id. An accept request uses the
    /// accept tree only when the settings enable it; everything else shares the verify tree.
    /// </summary>
    private string TreePathOf(BuildRequest request, string id) => request.Kind switch
    {
        BuildMeasurementKind.Probe => trees.ProbeTreePath(request.Project, request.RepoPath, id),
        BuildMeasurementKind.OldCode => trees.OldCodeTreePath(request.Project, request.RepoPath, id),
        _ when request.Accept is not null && ConductorSettings.AcceptTreeOf(settings, options.Value) =>
            trees.AcceptTreePath(request.Project, request.RepoPath),
        _ => trees.VerifyTreePath(request.Project, request.RepoPath),
    };

    private static CodedText IdentityAbsence(string? error) =>
        CodedText.Of("build.identity.absence.unresolved",
            ConductorMessages.Text("build.note.identity.unresolved", ("error", error)), ("error", error));

    /// <summary>Olculen agacin kimligi: kosulan commit'in agaci, cozulen plan, platform ve cesit.</summary>
    private async Task IdentifyAsync(Measurement m, CancellationToken ct)
    {
        // The tree is read for the measurement's commit, or for HEAD when none is set; a failed
        // read leaves the measurement unidentified with a coded absence instead of an identity.
        var (_, tree, failure) = await trees.ReadCommitTreeAsync(m.Job.TreePath, m.Commit ?? "HEAD", ct).ConfigureAwait(false);
        if (tree is null)
        {
            m.Unidentified(IdentityAbsence(failure));
            return;
        }
        // A null plan becomes an empty one, so it still takes part in the identity.
        m.Identity = new BuildMeasurementIdentity(tree, m.Plan ?? [], CurrentPlatform, IdentityVariant(m.Job.Request));
    }

    // --- Kayit yazimi ----------------------------------------------------------

    /// <summary>Bitmis kaydi yazar; depo reddederse bellekte tutulur ve sonraki okumada yeniden denenir.</summary>
    private void WriteFinal(BuildJobRecord record)
    {
        // Success also drops any earlier unwritten copy; an expected failure stores or replaces
        // the in-memory copy, and any other failure propagates.
        try
        {
            store.Update(record);
            unwrittenFinals.TryRemove(record.Id, out _);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            unwrittenFinals[record.Id] = record;
            log.LogWarning(ex, "Build isi {JobId} son kaydi yazilamadi; sonraki okumada yeniden denenecek.", record.Id);
        }
    }

    private void FlushUnwrittenFinals()
    {
        // Each retry goes through WriteFinal, so a success removes the entry and a failure keeps
        // it for the next read.
        foreach (var record in unwrittenFinals.Values)
        {
            WriteFinal(record);
        }
    }

    private void WriteProgress(BuildJobRecord record, string what)
    {
        try
        {
            // Progress failures are only logged; unlike final records, they are not kept for a
            // retry.
            store.UpdateProgress(record);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            log.LogWarning(ex, "Build isi {JobId} ilerlemesi yazilamadi: {What}.", record.Id, what);
        }
    }

    private static void TryDelete(string directory)
    {
        try
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sonuc klasoru kalirsa yalniz disk yer tutar.
        }
    }

    // --- Adim hazirligi ------------------------------------------------------

    /// <summary>npm projesinin bagimliliklari, ilk betik adimindan once bir kez kurulur.</summary>
    private async Task<BuildJobRecord?> InstallDependenciesAsync(Measurement m, BuildStepSpec spec, CancellationToken ct)
    {
        // The project path is part of the step name, so each npm project gets its own step.
        BeginStep(m, DependencyStepPrefix + "npm-ci " + spec.Path);
        var (lockHash, step) = await trees.EnsureDependenciesAsync(gate, m.Job.TreePath, spec.Path, m.Commit!, ct).ConfigureAwait(false);
        EndStep(m, step?.Run.ExitCode);
        // The lock entry is recorded even when its hash is missing, and a missing hash is reported
        // before the run's result.
        m.Locks.Add(lockHash);
        if (step != null) m.Steps.Add(step);
        if (lockHash.Hash == null)
            return m.Finish(BuildGateOutcome.Error, BuildMeasurementClass.Instrument,
                ConductorMessages.Text("build.note.lock.missing", ("path", lockHash.Path)));
        return step?.Run is { Green: false }
            ? m.Finish(BuildGateOutcome.Error, BuildMeasurementClass.Instrument,
                ConductorMessages.Text("build.note.dependencies.failed", ("run", step.Run.Describe())))
            : null;
    }

    private static string NotRunNote(Measurement m) =>
        ConductorMessages.Text("build.note.not.run", ("count", m.NotRun.Count), ("steps", string.Join("; ", m.NotRun)));

    /// <summary>
    /// With no not-run steps the note is unchanged; with two, it gains a space and a note giving
    /// count 2 and both entries joined by "; ".
    /// </summary>
    private static string WithNotRun(Measurement m, string note) => m.NotRun.Count == 0 ? note : note + " " + NotRunNote(m);

    // --- WSL kolu --------------------------------------------------------------

    /// <summary>WSL adiminin dotnet'i; yoklama dotnet bulamadiysa adim kosulmaz (Unreachable).</summary>
    private async Task<(bool Unreachable, string? WslDotnet)> WslStepHostAsync(Measurement m, BuildStepSpec spec, CancellationToken ct)
    {
        // Steps not hosted in WSL are never probed.
        if (spec.Host != BuildStepHost.Wsl) return (false, null);
        var (dotnet, reason) = await ProbeWslAsync(m, ct).ConfigureAwait(false);
        if (dotnet is not null) return (false, dotnet);
        // An unreachable step is recorded as "<step name>: <reason>" and reported as unreachable.
        m.NotRun.Add(DispatchBuildGate.StepName(spec) + ": " + reason);
        return (true, null);
    }

    /// <summary>WSL adimi testin kendi cikisi (0/1) disinda biterse ana makine yeniden yoklanir; kaybolduysa
    /// adim kosulmamis sayilir.</summary>
    private async Task<bool> WslStepLostAsync(Measurement m, BuildStepSpec spec, BuildGateRun run, CancellationToken ct)
    {
        // Exit codes 0 and 1 count as the test's own result; any other code, such as -1, triggers
        // a fresh probe of the host.
        if (spec.Host != BuildStepHost.Wsl || run.ExitCode is 0 or 1) return false;
        m.WslProbe = null;
        var (dotnet, reason) = await ProbeWslAsync(m, ct).ConfigureAwait(false);
        if (dotnet is not null) return false;
        m.NotRun.Add(DispatchBuildGate.StepName(spec) + ": " + reason);
        return true;
    }

    /// <summary>WSL ana makinesinde sira alir ve olcum boyunca bir wsl.exe sureci (uyuyan) tutar.</summary>
    private async Task HoldWslAsync(Measurement m, CancellationToken ct)
    {
        // One hold per job: a repeated call returns without taking the wslHost semaphore again,
        // and that semaphore is released only in ReleaseWslHoldAsync.
        if (wslHolds.ContainsKey(m.Job.Id)) return;
        await wslHost.WaitAsync(ct).ConfigureAwait(false);
        var stop = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        var marked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The hold lasts the job timeout in seconds, or 3600 without one; a 90-minute timeout
        // gives 5400.
        var seconds = (int)(timeout ?? TimeSpan.FromHours(1)).TotalSeconds;
        var run = gate.RunHeldAsync(WslLauncher, WslBridge.BashLc(BuildWslHost.HoldScript(seconds)),
            line => { if (line.Contains(BuildWslHost.HoldMarker, StringComparison.Ordinal)) marked.TrySetResult(); }, stop.Token);
        wslHolds[m.Job.Id] = (stop, run);
        // Returns once the process prints the hold marker or ends, whichever comes first; the
        // process itself is tied to shutdown, not to ct.
        await Task.WhenAny(marked.Task, run).ConfigureAwait(false);
    }

    private async Task ReleaseWslHoldAsync(Measurement m)
    {
        // A job without a hold has nothing to release. Otherwise the process is cancelled and
        // awaited before the semaphore is released, so the next job cannot start while it is still
        // running.
        if (!wslHolds.TryRemove(m.Job.Id, out var hold)) return;
        await hold.Stop.CancelAsync().ConfigureAwait(false);
        try
        {
            await hold.Run.ConfigureAwait(false);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex) || ex is OperationCanceledException)
        {
            // Tutma sureci iptalle biter.
        }
        hold.Stop.Dispose();
        wslHost.Release();
    }

    /// <summary>
    /// Both helpers turn BuildWslHost.Reason's exit code and output into a note; they differ only
    /// in the message used.
    /// </summary>
    private static string WslTreeUnresolved(BuildGateRun run)
    {
        var (exit, output) = BuildWslHost.Reason(run);
        return ConductorMessages.Text("build.note.wsl.tree.unresolved", ("exit", exit), ("output", output));
    }

    private static string WslNoDotnet(BuildGateRun run)
    {
        var (exit, output) = BuildWslHost.Reason(run);
        return ConductorMessages.Text("build.note.wsl.no.dotnet", ("exit", exit), ("output", output));
    }
}
