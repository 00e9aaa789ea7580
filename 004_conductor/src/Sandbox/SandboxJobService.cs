/*
 * Admits sandbox jobs under a caller's key, stages a copy of each job's source under the data
 * root, runs each job in a runner container through a bounded queue, and records a classified
 * outcome in the job store. Start checks admission under a lock, copies the input, inserts the
 * queued record and registers an in-memory entry before enqueuing ExecuteAsync. ExecuteAsync marks
 * the job running, writes its identity file, runs and classifies it, and Finish publishes the
 * final record, drops the entry and completes its task. The live map and the closed-key set are
 * shared by Start, the queue worker and key quiescing, which closes admission, withdraws queued
 * jobs, then cancels jobs still running after a grace period. Leftover files are swept at
 * construction, and containers of interrupted jobs by a separate sweep.
 */
using System.Collections.Concurrent;
using System.IO;
using PriroTec.AgentCli;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Persistence;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Sandbox;

/// <summary>
/// Runs sandbox jobs: admits them under a live key, queues them, runs each in a container and records the classified outcome.</summary>
public sealed class SandboxJobService : ISandboxKeyQuiescer, IShutdownDrain
{
    /// <summary>Folder under the data root that holds each job's staged input.</summary>
    public const string JobsDirName = "sandbox-jobs";
    /// <summary>Folder under the data root that holds each job's inner-client identity file.</summary>
    public const string IdentityDirName = "sandbox-identity";

    /// <summary>MCP servers written into each job's identity file.</summary>
    public static readonly IReadOnlyList<string> Servers = ["agent-ops", "knowledge-base"];

    /// <summary>
    /// One shared options instance that every identity-file write reuses.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Indented = new() { WriteIndented = true };

    // Bounded by the configured job concurrency.
    private readonly BuildQueue queue;
    private readonly ISandboxJobStore store;
    private readonly ISandboxRunner runner;
    private readonly ISandboxKeyStatus keys;
    private readonly ISandboxTokenProbe tokens;
    private readonly IOptions<ConductorOptions> options;
    /// <summary>
    /// Called on every Start, so a gateway address set after construction is picked up; an empty
    /// answer refuses admission.
    /// </summary>
    private readonly Func<string> gatewayApiBase;
    private readonly TimeProvider clock;
    /// <summary>
    /// Host shutdown token; it is linked into every run, so a stop kills running containers, and it
    /// is also how a kill is told apart from a timeout.
    /// </summary>
    private readonly CancellationToken stopping;
    private readonly ILogger log;
    private readonly string jobsRoot;
    private readonly string identityRoot;
    /// <summary>
    /// Per-job run limit, and also the least key lifetime that admission requires.
    /// </summary>
    private readonly TimeSpan timeout;
    /// <summary>
    /// Jobs queued or running in this process, keyed by id; Finish removes an entry, after which
    /// Get and WaitAsync read the store instead.
    /// </summary>
    private readonly ConcurrentDictionary<string, Live> live = new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a set of closed key ids; the byte value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> closedKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards Start's admit-copy-enqueue sequence and CloseAdmission, so once CloseAdmission
    /// returns, any Start that already passed Admit has its job in the live map for QuiesceKeyAsync
    /// to find.
    /// </summary>
    private readonly object admission = new();

    public SandboxJobService(
        ISandboxJobStore store,
        ISandboxRunner runner,
        ISandboxKeyStatus keys,
        ISandboxTokenProbe tokens,
        IOptions<ConductorOptions> options,
        string dataRoot,
        Func<string> gatewayApiBase,
        TimeProvider? clock = null,
        CancellationToken stopping = default,
        ILogger<SandboxJobService>? logger = null,
        TimeSpan? timeout = null)
    {
        this.store = store;
        this.runner = runner;
        this.keys = keys;
        this.tokens = tokens;
        this.options = options;
        this.gatewayApiBase = gatewayApiBase;
        this.clock = clock ?? TimeProvider.System;
        this.stopping = stopping;
        log = (ILogger?)logger ?? NullLogger.Instance;
        jobsRoot = Path.Combine(dataRoot, JobsDirName);
        identityRoot = Path.Combine(dataRoot, IdentityDirName);
        // Queue concurrency is read once here and stays fixed for this instance.
        queue = new BuildQueue(Settings.JobMaxConcurrent);
        // An explicit timeout wins; otherwise the configured minutes with a floor of one, so a
        // setting of 0 or -3 gives a one-minute limit.
        this.timeout = timeout ?? TimeSpan.FromMinutes(Math.Max(1, Settings.JobTimeoutMinutes));
        // Runs before any job can be admitted, so leftovers from a previous process are gone
        // before new job folders appear.
        SweepOrphans();
    }

    public ShutdownDrainStage Stage => ShutdownDrainStage.Queue;

    /// <summary>
    /// Read through the options on each use; the queue size and default timeout above are taken
    /// from it only once.
    /// </summary>
    private SandboxOptions Settings => options.Value.Sandbox;
    /// <summary>Maximum time one job's script may run before its container is killed.</summary>
    public TimeSpan Timeout => timeout;
    /// <summary>Jobs queued or running in this process.</summary>
    public int LiveCount => live.Count;

    /// <summary>
    /// Per-job in-memory state; the token and API base are captured at Start, so a later gateway
    /// change does not affect a job already queued.
    /// </summary>
    private sealed class Live(SandboxJobRecord record, string token, string apiBase)
    {
        public SandboxJobRecord Record { get; set; } = record;
        public string Token { get; } = token;
        public string ApiBase { get; } = apiBase;
        /// <summary>
        /// Linked into the run's token; QuiesceKeyAsync cancels it to stop a job under a revoked
        /// key.
        /// </summary>
        public CancellationTokenSource Cancel { get; } = new();
        // The code the cancel is attributed to; without one a kill is read as a timeout or a host stop.
        public string? CancelReason { get; set; }
        /// <summary>
        /// Completed once by Finish; continuations run asynchronously so waiters do not run inline
        /// inside Finish.
        /// </summary>
        public TaskCompletionSource<SandboxJobRecord> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>Removes identity files and job folders a previous process left behind.</summary>
    private void SweepOrphans()
    {
        // Both roots are swept alike; a failure reading one root is logged and the other is still
        // swept.
        foreach (var root in new[] { identityRoot, jobsRoot })
        {
            try
            {
                if (!Directory.Exists(root))
                    continue;
                // The listing is snapshotted before deleting so removals do not disturb the
                // enumeration.
                foreach (var entry in Directory.EnumerateFileSystemEntries(root).ToList())
                {
                    if (Directory.Exists(entry))
                        TryDeleteDirectory(entry);
                    else
                        TryDeleteFile(entry);
                    // The delete helpers swallow errors, so the existence check afterwards is the
                    // only sign an entry survived.
                    if (Path.Exists(entry))
                        log.LogError("Sandbox acilis supurmesi: {Entry} silinemedi; sonraki acilista yeniden denenecek.", entry);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log.LogError(ex, "Sandbox acilis supurmesi: {Root} okunamadi.", root);
            }
        }
    }

    /// <summary>
    /// Copies the source into the job's input, records it queued, and enters the queue. Admission refuses when the key is
    /// closed, unknown or too short-lived, or when the gateway is unset.
    /// </summary>
    public SandboxJobRecord Start(SandboxJobRequest request)
    {
        var caller = request.Caller;
        // A missing token or key id is rejected before any file is touched.
        if (string.IsNullOrWhiteSpace(request.Token) || string.IsNullOrWhiteSpace(caller.KeyId))
            throw ConductorException.Rejected(
                "sandbox.job.key.unrecorded",
                ConductorMessages.Text($"{"sandbox.job.key.unrecorded"}#{"pat.missing"}"));

        var api = gatewayApiBase();
        if (string.IsNullOrWhiteSpace(api))
            throw ConductorException.Conflict(
                "sandbox.job.gateway.unset",
                ConductorMessages.Text("sandbox.job.gateway.unset"));

        // Hex GUID without hyphens; it names the job folder, the identity file, the store row and
        // the queue entry.
        var id = Guid.NewGuid().ToString("n");
        // Last segment of the full source path with any trailing separator dropped, so "work/src/"
        // gives "src" and the copy lands in the job folder under "src".
        var inputName = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(request.SourceDirectory)));
        var record = new SandboxJobRecord(id, caller, inputName, SandboxJobStatus.Queued, clock.GetUtcNow(),
            null, null, null, null, null, null, null, null, null, null, false, null, null, false, null);

        // Admission, copy, insert and enqueue happen under one lock so a key cannot be closed
        // between the check and the job becoming visible in the live map.
        lock (admission)
        {
            // Throws before anything is copied when the key is closed, rejected or too
            // short-lived.
            Admit(caller);
            try
            {
                // A copy that fails part-way or exceeds the byte limit, or a failed insert,
                // deletes the whole job folder and rethrows, leaving no live entry and nothing
                // queued.
                SandboxJobInput.Copy(request.SourceDirectory, InputDir(id, inputName), Settings.InputMaxBytes);
                store.Insert(record);
            }
            catch
            {
                TryDeleteDirectory(Path.Combine(jobsRoot, id));
                throw;
            }
            // Registered before enqueueing so the worker always finds the entry when it starts.
            live[id] = new Live(record, request.Token, api);
            queue.Enqueue(id, id, () => ExecuteAsync(id), false);
        }

        // The source folder is removed once its copy is queued.
        var notRemoved = SandboxJobInput.RemoveSource(request.SourceDirectory);
        if (notRemoved is not null)
            log.LogWarning("Sandbox is {JobId} kabul edildi, kaynak klasor silinmedi: {Reason}", id, notRemoved);
        return record;
    }

    /// <summary>Waits until the job finishes or the caller's max elapses, then answers its current record.</summary>
    public async Task<SandboxJobRecord> WaitAsync(string id, TimeSpan max, CancellationToken cancellationToken = default)
    {
        // A job not live is finished or belongs to another process, so the store answers.
        if (!live.TryGetValue(id, out var job))
            return store.Get(id);
        // Times out to the current live record, still Queued or Running; caller cancellation
        // propagates as an exception.
        try { return await job.Completion.Task.WaitAsync(max, cancellationToken); }
        catch (TimeoutException) { return job.Record; }
    }

    /// <summary>Answers the current record, live when the host is still running the job and durable when it is not.</summary>
    public SandboxJobRecord Get(string id)
        => live.TryGetValue(id, out var job) ? job.Record : store.Get(id);

    /// <summary>Waits for every live job to finish, then drains the queue.</summary>
    public async Task DrainAsync(CancellationToken cancellationToken = default)
    {
        // Only jobs live at this moment are awaited; afterwards the queue itself is drained.
        await Task.WhenAll(live.Values.Select(j => j.Completion.Task)).WaitAsync(cancellationToken);
        await queue.DrainAsync(cancellationToken);
    }

    /// <summary>
    /// Cleans up the containers of jobs a previous process left started; stops at the first cleanup that cannot be measured.
    /// </summary>
    public async Task SweepInterruptedContainersAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<SandboxJobRecord> interrupted;
        // An expected store failure ends the sweep quietly; other exceptions propagate.
        try { interrupted = store.ListInterruptedStarted(); }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            // The interrupted jobs cannot be read; the sweep is retried on the next start.
            log.LogError(ex, "Sandbox acilis container supurmesi: kesilen isler okunamadi; sonraki acilista yeniden denenecek.");
            return;
        }
        foreach (var job in interrupted)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Paths are rebuilt from id and job name exactly as ExecuteAsync builds them, so the
            // runner finds the same container.
            var spec = new SandboxRunSpec(job.Id, InputDir(job.Id, job.JobName), Path.Combine(identityRoot, $"{job.Id}.json"));
            SandboxCleanup cleaned;
            try { cleaned = await runner.CleanupAsync(spec); }
            catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
            {
                // An expected runner failure is turned into an unmeasured cleanup with its message
                // redacted.
                cleaned = new SandboxCleanup(false, $"container temizligi olculemedi: {SecretRedaction.Apply(ex.Message)}");
            }
            // The first unmeasured cleanup stops the sweep, leaving this job and all later ones
            // for the next start; the logged count is the whole list.
            if (!cleaned.Measured)
            {
                log.LogWarning("Sandbox acilis container supurmesi durdu (is {JobId}): {Note} Kesilen {Count} isin temizligi sonraki acilista yeniden denenecek.",
                    job.Id, cleaned.Note, interrupted.Count);
                return;
            }
            log.LogInformation("Sandbox acilis container supurmesi, kesilen is {JobId}: {Note}", job.Id, cleaned.Note);
        }
    }

    /// <summary>
    /// Queue worker body for one id; the early check below sits outside the try, so a skipped job
    /// gets no second Finish.
    /// </summary>
    private async Task ExecuteAsync(string id)
    {
        // A job already finished, such as one withdrawn before its slot, is skipped.
        if (!live.TryGetValue(id, out var job) || job.Completion.Task.IsCompleted)
            return;
        var spec = new SandboxRunSpec(id, InputDir(id, job.Record.JobName), Path.Combine(identityRoot, $"{id}.json"));
        var final = job.Record;
        try
        {
            // A job cancelled after leaving the queue but before running, such as one quiesced at
            // that moment, is finished as not started.
            if (job.Cancel.IsCancellationRequested)
            {
                final = NotStarted(job.Record);
                return;
            }
            // The running record is published live and to the store before the run; a failed store
            // write only logs.
            var running = job.Record with { Status = SandboxJobStatus.Running, StartedAt = clock.GetUtcNow() };
            job.Record = running;
            Write(running);
            // Any exception escaping RunAsync, including from container cleanup, becomes an
            // instrument error rather than a queue fault.
            try { final = await RunAsync(job, running, spec); }
            catch (Exception ex)
            {
                log.LogError(ex, "Sandbox isi {JobId} kosturulamadi.", id);
                // Exception text is redacted before it is recorded.
                final = Done(job.Record, SandboxJobOutcome.Error, SandboxJobClass.Instrument, "sandbox.job.runner.unavailable",
                    ConductorMessages.Text(
                        $"{"sandbox.job.runner.unavailable"}#{"run"}",
                        ("error", SecretRedaction.Apply(ex.Message))));
            }
        }
        finally
        {
            // The identity file holds the key's token, so it is removed on every path through the
            // try, as is the staged input.
            TryDeleteFile(spec.IdentityFile);
            TryDeleteDirectory(Path.Combine(jobsRoot, id));
            // Finish comes last, so a waiter released by completion finds the files already
            // removed.
            Finish(job, final);
        }
    }

    private async Task<SandboxJobRecord> RunAsync(Live job, SandboxJobRecord running, SandboxRunSpec spec)
    {
        // Identity is written only once the job is about to run.
        WriteIdentity(spec.IdentityFile, job);
        // The run stops on host shutdown, on the job's own cancel, or when the timeout elapses,
        // whichever comes first.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stopping, job.Cancel.Token);
        linked.CancelAfter(timeout);

        bool killed;
        SandboxRun run;
        // Runner declines and start failures return early below and skip the revocation probe.
        try { run = await runner.RunAsync(spec, linked.Token); killed = false; }
        catch (ConductorException rejected)
        {
            // A runner decline is recorded on this job rather than surfacing as a queue fault.
            return Done(running, SandboxJobOutcome.Error, SandboxJobClass.Instrument, rejected.Code, rejected.Message);
        }
        catch (OperationCanceledException) { killed = true; run = default!; }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            // Process start and I/O failures name the configured shell in the note.
            return Done(running, SandboxJobOutcome.Error, SandboxJobClass.Instrument, "sandbox.job.runner.unavailable",
                ConductorMessages.Text(
                    $"{"sandbox.job.runner.unavailable"}#{"start"}",
                    ("shell", Settings.Shell.ToString()),
                    ("error", SecretRedaction.Apply(ex.Message))));
        }
        // The cancel cause is chosen in order: a conductor revocation reason, then a timeout when
        // the host is not stopping, else a host stop.
        if (killed)
        {
            // Cleanup runs after every kill and its note is carried into the record.
            var cleaned = await runner.CleanupAsync(spec);
            string why;
            string code;
            if (job.CancelReason == "sandbox.job.key.revoked.conductor")
            {
                why = ConductorMessages.Text($"{"sandbox.job.key.revoked.conductor"}#{"running"}");
                code = "sandbox.job.key.revoked.conductor";
            }
            else if (!stopping.IsCancellationRequested)
            {
                // Minutes keep one decimal, so a 90-second limit reads "1.5".
                why = ConductorMessages.Text("sandbox.job.timeout", ("minutes", timeout.TotalMinutes.ToString("0.#")));
                code = "sandbox.job.timeout";
            }
            else
            {
                why = ConductorMessages.Text("sandbox.job.host.stopped");
                code = "sandbox.job.host.stopped";
            }
            // A killed script may have written part of its work, so the record says so.
            return Done(running, SandboxJobOutcome.Error, SandboxJobClass.Condition, code,
                ConductorMessages.Text("sandbox.job.cancelled",
                    ("why", why),
                    ("cleanup", cleaned.Note))) with { PartialWritePossible = true };
        }

        // Classification reads the exit code, the output and the result envelope the script left
        // in its job folder.
        var final = Classify(running, run, spec.JobDir);
        // A stale kit warning is added to the note without changing the outcome.
        if (run.KitWarning is { } kitNote)
            final = final with
            {
                Note = ConductorMessages.Text("sandbox.job.note.kit.stale",
                    ("note", final.Note), ("warning", kitNote)).Trim(),
            };
        // Any non-success, and a success whose final audit failed, is rechecked against the key
        // before it is returned.
        if (final.Outcome != SandboxJobOutcome.Succeeded || final.Summary?.FinalSucceeded is false)
            return await ProbeExternalRevocationAsync(job, final);
        return final;
    }

    private SandboxJobRecord Classify(SandboxJobRecord running, SandboxRun run, string jobDir)
    {
        // Stderr comes before stdout in the text passed to the tail reader.
        var stdoutTail = SandboxJobResultReader.Tail(run.Process.Stderr + "\n" + run.Process.Stdout);
        // Two size limits are passed to the reader: one for the stored result body and one for how
        // much of the file is read.
        var (summary, body, bytes, truncated, problem) = SandboxJobResultReader.Read(
            Path.Combine(jobDir, "result.json"),
            Settings.ResultMaxBytes, Settings.ResultReadMaxBytes);
        // Exit code, image, parsed summary, body and output tail are carried into every outcome
        // below.
        var after = running with
        {
            ExitCode = run.Process.ExitCode, Image = run.Image,
            Summary = summary, ResultBody = body, ResultBytes = bytes, ResultTruncated = truncated,
            OutputTail = stdoutTail,
        };

        // Success needs both exit code 0 and an envelope reporting success; a failed final audit
        // adds a note but keeps the outcome Succeeded.
        if (run.Process.ExitCode == 0 && summary is { Succeeded: true })
            return Done(after, SandboxJobOutcome.Succeeded, null, null,
                summary.FinalSucceeded is false ? ConductorMessages.Text($"{"sandbox.job.script.succeeded"}#{"audit.failed"}") : null);
        // An envelope error is the script's outcome; a missing envelope is the instrument's.
        if (run.Process.ExitCode == 1 && summary is { Succeeded: false })
            return Done(after, SandboxJobOutcome.Error, SandboxJobClass.Subject, "sandbox.job.script.failed",
                ConductorMessages.Text("sandbox.job.script.failed",
                    ("error", summary.Error ?? ConductorMessages.Text($"{"sandbox.job.script.failed"}#{"part.no.error"}"))));

        // Every other pairing, such as exit 0 with a failed envelope, exit 1 with a successful
        // one, any other exit code or no envelope, is a runner failure; the reader's problem text
        // wins, else mismatch when an envelope exists, else missing.
        var why = problem ?? (summary is not null
            ? ConductorMessages.Text($"{"sandbox.job.runner.failed"}#{"part.result.mismatch"}")
            : ConductorMessages.Text($"{"sandbox.job.runner.failed"}#{"part.result.missing"}"));
        return Done(after, SandboxJobOutcome.CrashedOrKilled, SandboxJobClass.Instrument, "sandbox.job.runner.failed",
            ConductorMessages.Text("sandbox.job.runner.failed",
                ("exitCode", run.Process.ExitCode), ("why", why)));
    }

    /// <summary>
    /// A failed run is rechecked against the key before it is published. A key found invalid turns the outcome into an
    /// external revocation with a possible partial write; an unmeasured probe is noted on the record.
    /// </summary>
    private async Task<SandboxJobRecord> ProbeExternalRevocationAsync(Live job, SandboxJobRecord record)
    {
        // The probe ignores host shutdown so the check still finishes while stopping; Invalid
        // overrides even a Succeeded outcome, Unmeasured only adds a note, and any other state
        // leaves the record unchanged.
        return await tokens.ProbeAsync(job.Token, CancellationToken.None) switch
        {
            SandboxTokenState.Invalid => record with
            {
                Outcome = SandboxJobOutcome.Error,
                Class = SandboxJobClass.Condition,
                Code = "sandbox.job.key.revoked.external",
                Note = ConductorMessages.Text("sandbox.job.key.revoked.external", ("note", record.Note)),
                PartialWritePossible = true,
            },
            SandboxTokenState.Unmeasured => record with
            {
                Note = ConductorMessages.Text("sandbox.job.note.token.unmeasured", ("note", record.Note)).Trim(),
            },
            _ => record,
        };
    }

    /// <summary>
    /// Keeps every other field of the incoming record, such as exit code and summary, and stamps
    /// the finish time.
    /// </summary>
    private SandboxJobRecord Done(SandboxJobRecord record, SandboxJobOutcome outcome, SandboxJobClass? @class, string? code, string? note)
        => record with { Status = SandboxJobStatus.Done, FinishedAt = clock.GetUtcNow(), Outcome = outcome, Class = @class, Code = code, Note = note };

    private void WriteIdentity(string path, Live job)
    {
        // Each listed server gets its own route on the gateway origin with the same token, so
        // "gateway/api/" gives "gateway/mcp/agent-ops".
        var origin = StripApiSuffix(job.ApiBase);
        var servers = new System.Text.Json.Nodes.JsonObject();
        foreach (var server in Servers)
            servers[server] = new System.Text.Json.Nodes.JsonObject { ["url"] = $"{origin}/mcp/{server}", ["token"] = job.Token };
        // The folder may have been removed by an earlier sweep, so it is recreated before each
        // write.
        Directory.CreateDirectory(identityRoot);
        AtomicFile.WriteAllText(path, new System.Text.Json.Nodes.JsonObject { ["servers"] = servers }.ToJsonString(Indented));
    }

    /// <summary>Drops a trailing /api so the MCP routes hang off the gateway origin.</summary>
    internal static string StripApiSuffix(string apiBase)
    {
        // Trailing slashes go first so "x/API//" still matches; the match is case-insensitive and
        // slashes before the suffix are trimmed too, giving "x".
        var trimmed = apiBase.TrimEnd('/');
        return trimmed.EndsWith("/api", StringComparison.OrdinalIgnoreCase) ? trimmed[..^4].TrimEnd('/') : trimmed;
    }

    /// <summary>
    /// Deleting the job's id folder therefore removes its staged input as well.
    /// </summary>
    private string InputDir(string id, string name) => Path.Combine(jobsRoot, id, name);

    private void Write(SandboxJobRecord record)
    {
        // Expected store failures are only logged, so the live record can be ahead of the store
        // until a later write succeeds.
        try { store.Update(record); }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            log.LogWarning(ex, "Sandbox isi {JobId}: {Status} kayda yazilamadi; is devam ediyor.", record.Id, record.Status);
        }
    }

    private void Finish(Live job, SandboxJobRecord final)
    {
        // Order matters: the live record is updated, the store written, the entry dropped, then
        // waiters released; TrySetResult ignores a second finish of the same job.
        job.Record = final;
        Write(final);
        live.TryRemove(final.Id, out _);
        job.Completion.TrySetResult(final);
    }

    private static void TryDeleteFile(string path)
    {
        // Failures are swallowed; callers that care check existence afterwards.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <inheritdoc />
    /// <summary>Blocks job creation under the key about to be revoked.</summary>
    public void CloseAdmission(string keyId)
    {
        // Taking the admission lock means a Start already past Admit has finished registering its
        // job before this returns.
        lock (admission)
            closedKeys[keyId] = 0;
    }

    /// <inheritdoc />
    /// <summary>Reopens admission for the key.</summary>
    public void ReopenAdmission(string keyId) => closedKeys.TryRemove(keyId, out _);

    /// <inheritdoc />
    /// <summary>Halts jobs using the key and withdraws unstarted work.</summary>
    public async Task<IReadOnlyList<string>> QuiesceKeyAsync(string keyId, CancellationToken cancellationToken)
    {
        // Admission closes first so no new job for the key can appear while existing ones are
        // handled.
        CloseAdmission(keyId);
        var notes = new List<string>();
        // A snapshot of the key's jobs; jobs finishing during quiescing stay in the list and are
        // handled below.
        var owned = live.Values.Where(j => j.Record.Caller.KeyId == keyId).ToList();
        if (owned.Count == 0)
            return notes;

        // Each job still waiting in the queue is pulled out, its folder deleted and finished as
        // not started, so it never runs.
        foreach (var withdrawn in owned.Where(j => queue.TryWithdraw(j.Record.Id)))
        {
            TryDeleteDirectory(Path.Combine(jobsRoot, withdrawn.Record.Id));
            Finish(withdrawn, NotStarted(withdrawn.Record));
            notes.Add(ConductorMessages.Text($"{"sandbox.job.quiesce"}#{"withdrawn"}",
                ("jobId", withdrawn.Record.Id), ("keyId", keyId)));
        }

        // Jobs left incomplete are running or already dequeued.
        var held = owned.Where(j => !j.Completion.Task.IsCompleted).ToList();
        if (held.Count == 0)
            return notes;

        // Bounded wait; a job still running afterwards is cancelled and follows its normal kill-then-cleanup path.
        var wait = TimeSpan.FromSeconds(Math.Max(0, Settings.RevokeGraceSeconds));
        // Negative grace settings are floored to zero; a timeout or caller cancellation ends the
        // wait without error.
        try { await Task.WhenAll(held.Select(j => j.Completion.Task)).WaitAsync(wait, cancellationToken); }
        catch (TimeoutException) { } catch (OperationCanceledException) { }
        foreach (var job in held)
        {
            if (job.Completion.Task.IsCompleted)
                notes.Add(ConductorMessages.Text($"{"sandbox.job.quiesce"}#{"finished"}", ("jobId", job.Record.Id)));
            else
            {
                // The reason is set before cancelling so RunAsync, or ExecuteAsync's pre-run
                // check, records a conductor revocation rather than a timeout.
                job.CancelReason = "sandbox.job.key.revoked.conductor";
                job.Cancel.Cancel();
                // A further wait bounded by the query timeout and not by the caller; the job is
                // reported cancelled whether or not it finished in that time.
                try { await job.Completion.Task.WaitAsync(AgentRuntimeKitService.QueryTimeout, CancellationToken.None); } catch (TimeoutException) { }
                notes.Add(ConductorMessages.Text($"{"sandbox.job.quiesce"}#{"cancelled"}",
                    ("jobId", job.Record.Id), ("keyId", keyId), ("seconds", wait.TotalSeconds.ToString("0"))));
            }
        }
        return notes;
    }

    /// <summary>Records a job that never ran because its key was revoked.</summary>
    private SandboxJobRecord NotStarted(SandboxJobRecord record)
        => Done(record, SandboxJobOutcome.Error, SandboxJobClass.Condition, "sandbox.job.key.revoked.conductor",
            ConductorMessages.Text($"{"sandbox.job.key.revoked.conductor"}#{"not.started"}"));

    private void Admit(SandboxCaller caller)
    {
        // A closed key is refused before the key store is consulted.
        if (closedKeys.ContainsKey(caller.KeyId))
            throw ConductorException.Conflict(
                "sandbox.job.key.revoked",
                ConductorMessages.Text($"{"sandbox.job.key.revoked"}#{"admission.closed"}", ("keyId", caller.KeyId)));

        var state = keys.Check(caller);
        if (state.Rejection is { } rejected)
            throw rejected.ToException();

        // A key with no known expiry cannot be checked against the timeout and is refused as an
        // instrument failure.
        var expires = state.ExpiresAt
            ?? throw ConductorException.Instrument(
                "sandbox.job.key.lifetime.unmeasured",
                ConductorMessages.Text(
                    "sandbox.job.key.lifetime.unmeasured",
                    ("keyId", caller.KeyId),
                    ("minutes", timeout.TotalMinutes.ToString("0"))));
        var remaining = expires - clock.GetUtcNow();
        // The key must outlive a full run: with a 30-minute timeout, a key expiring in 20 minutes
        // is refused showing "20", and an already expired one shows "0".
        if (remaining >= timeout)
            return;
        throw ConductorException.Rejected(
            "sandbox.job.key.lifetime.short",
            ConductorMessages.Text(
                "sandbox.job.key.lifetime.short",
                ("keyId", caller.KeyId),
                ("remaining", Math.Max(0, remaining.TotalMinutes).ToString("0")),
                ("minutes", timeout.TotalMinutes.ToString("0"))));
    }
}
