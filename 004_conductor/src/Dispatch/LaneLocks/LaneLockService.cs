/*
 * Refreshes npm lockfiles for a lane's packages as background jobs, then installs each package's
 * dependencies. Start checks a per-tree index under gateLock so that only one job per full tree
 * path runs, stores the job, and hands RunAsync to BackgroundRuns. RunAsync walks the packages
 * through RefreshPackageAsync, which runs the lock-only step through the gate and then
 * InstallAsync, each bounded by WithTimeoutAsync. Finish folds the package results into a finished
 * copy that replaces the stored job. Get and WaitAsync read that map, Start prunes old finished
 * jobs, and DrainAsync lets shutdown wait for running work.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Messages;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Dispatch.LaneLocks;

/// <summary>
/// Lane'in paket lock'larini yeniler: her paketin klasorunde, gate uzerinden
/// <c>npm install --package-lock-only</c> kosar; lockfile yazildiysa bagimliliklari kurar.
/// Ayni tree icin ayni anda tek is kosar.
///
/// Start baslatir ve doner, Get isin durumunu gormek icin, WaitAsync istemcilerin
/// bitis beklemesi icin.
/// </summary>
public sealed class LaneLockService(
    DispatchBuildGate gate,
    BuildTrees trees,
    ILogger<LaneLockService> logger,
    CancellationToken stopping = default,
    TimeProvider? clock = null,
    TimeSpan? stepTimeout = null) : IShutdownDrain
{
    /// <summary>
    /// Stage name passed to the gate for every lock-only npm step.
    /// </summary>
    public const string GenerateStage = "lock-refresh";

    /// <summary>
    /// With these flags npm writes only package-lock.json, with no lifecycle scripts, audit or
    /// funding output.
    /// </summary>
    public static readonly IReadOnlyList<string> GenerateArguments =
        ["install", "--package-lock-only", "--ignore-scripts", "--no-audit", "--no-fund"];

    /// <summary>
    /// Used when no stepTimeout is given. It applies separately to each lock step and each install,
    /// not to the whole job.
    /// </summary>
    public static readonly TimeSpan DefaultStepTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Prune removes finished jobs older than this; unfinished jobs are kept whatever their age.
    /// </summary>
    public static readonly TimeSpan Retention = TimeSpan.FromHours(24);

    /// <summary>
    /// A failed lock step whose npm code is in this set gets class "network" instead of "npm";
    /// matching ignores case.
    /// </summary>
    public static readonly IReadOnlySet<string> NetworkCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "ENOTFOUND", "EAI_AGAIN", "ECONNREFUSED", "ECONNRESET", "ECONNABORTED", "ETIMEDOUT",
        "ENETUNREACH", "EHOSTUNREACH", "EPROTO", "ERR_SOCKET_TIMEOUT", "E401", "E403", "E407",
        "SELF_SIGNED_CERT_IN_CHAIN", "UNABLE_TO_GET_ISSUER_CERT_LOCALLY", "UNABLE_TO_VERIFY_LEAF_SIGNATURE",
        "CERT_HAS_EXPIRED",
    };

    /// <summary>
    /// Matches both the "npm ERR! code" and "npm error code" forms and captures the non-space token
    /// after them.
    /// </summary>
    private static readonly Regex NpmCodeLine = new("npm (?:ERR!|error) code (?<code>\\S+)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Maps job id to the latest job snapshot. Entries are replaced with new records, so a reader
    /// sees either the running copy or the finished one.
    /// </summary>
    private readonly ConcurrentDictionary<string, LaneLockJob> jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps full tree path to running job id. This is a plain Dictionary, so it is only touched
    /// under gateLock; paths that differ only in case count as one tree.
    /// </summary>
    private readonly Dictionary<string, string> runningByTree = new(StringComparer.OrdinalIgnoreCase);
    private readonly object gateLock = new();
    private readonly BackgroundRuns runs = new(stopping);
    private readonly TimeProvider time = clock ?? TimeProvider.System;
    private readonly TimeSpan timeout = stepTimeout ?? DefaultStepTimeout;

    public LaneLockJob Start(LaneLockRequest request)
    {
        // Pruning happens only here, so expired jobs stay readable until the next Start.
        Prune();
        // The full path is the key, so relative and absolute spellings of one tree share a single
        // running slot.
        var tree = Path.GetFullPath(request.Tree);
        lock (gateLock)
        {
            // An entry whose job is done or missing does not block; the new job overwrites it
            // below.
            if (runningByTree.TryGetValue(tree, out var runningId)
                && jobs.TryGetValue(runningId, out var running)
                && !running.IsDone)
            {
                // A second Start for a busy tree returns the existing job instead of queuing one,
                // even if it asks for other packages.
                return running;
            }

            var job = new LaneLockJob(
                Guid.NewGuid().ToString("N"),
                request.Project,
                request.Lane,
                request.TaskNumber,
                request.PhaseNumber,
                request.TaskRef,
                request.Tree,
                "running",
                time.GetUtcNow(),
                [],
                null,
                null,
                null,
                null,
                null);

            // With no packages the job finishes at once and is never put in runningByTree; Finish
            // makes it Skipped with the plan note or the no-package text.
            if (request.Packages.Count == 0)
            {
                var empty = Finish(job, [], request.PlanNote ?? ConductorMessages.Text("lane.lock.note#no.package"), interrupted: false);
                jobs[empty.Id] = empty;
                return empty;
            }

            jobs[job.Id] = job;
            runningByTree[tree] = job.Id;
            // The job is registered before the background run starts, so a concurrent Start for
            // the same tree finds it.
            runs.Run(ct => RunAsync(job, tree, request.Packages, ct));
            return job;
        }
    }

    public LaneLockJob? Get(string id) => jobs.TryGetValue(id, out var job) ? job : null;

    /// <summary>
    /// Polls every 50 ms. It returns null for an unknown id, the finished job, or the running
    /// snapshot once max has passed; with max of 1 s that is about 20 polls.
    /// </summary>
    public async Task<LaneLockJob?> WaitAsync(string id, TimeSpan max, CancellationToken cancellationToken = default)
    {
        var deadline = time.GetUtcNow() + max;
        while (true)
        {
            var job = Get(id);
            if (job is null || job.IsDone || time.GetUtcNow() >= deadline)
            {
                return job;
            }

            await Task.Delay(TimeSpan.FromMilliseconds(50), cancellationToken);
        }
    }

    public Task DrainAsync(CancellationToken cancellationToken) => runs.DrainAsync(cancellationToken);

    /// <summary>
    /// Packages run one after another, and results keep the order they were given in.
    /// </summary>
    private async Task RunAsync(LaneLockJob job, string tree, IReadOnlyList<string> packages, CancellationToken ct)
    {
        var results = new List<LaneLockPackageResult>();
        string? interruption = null;
        try
        {
            foreach (var package in packages)
            {
                results.Add(await RefreshPackageAsync(job.Tree, package, ct));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // On shutdown cancellation, the results gathered so far are kept and the job is marked
            // interrupted.
            interruption = ConductorMessages.Text("lane.lock.note#stopping");
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            // Exceptions accepted by ExpectedFailures.IsExpected are logged and become an
            // interruption note that carries the exception type name and message.
            logger.LogWarning(ex, "Lock yenileme isi {Id} beklenmeyen hatayla bitti", job.Id);
            interruption = ConductorMessages.Text(
                "lane.lock.note#unexpected",
                ("type", ex.GetType().Name),
                ("error", ex.Message));
        }

        // Any interruption note makes Finish return Failed/unmeasured, whatever the package
        // results.
        var finished = Finish(job, results, interruption, interruption != null);
        lock (gateLock)
        {
            jobs[job.Id] = finished;
            // The tree entry is removed only while it still points at this job.
            if (runningByTree.TryGetValue(tree, out var runningId) && runningId == job.Id)
            {
                runningByTree.Remove(tree);
            }
        }
    }

    private async Task<LaneLockPackageResult> RefreshPackageAsync(string treePath, string package, CancellationToken ct)
    {
        var directory = Path.Combine(treePath, package);
        // A display path relative to the tree, for example "web/" gives "web/package-lock.json".
        var lockPath = package.TrimEnd('/', '\\') + "/package-lock.json";

        // A folder without package.json is Skipped, not Failed.
        if (!File.Exists(Path.Combine(directory, "package.json")))
        {
            return new LaneLockPackageResult(
                package, lockPath, "Skipped", null, null, false, false, null, null,
                ConductorMessages.Text("lane.lock.package#no.manifest", ("package", package)),
                null, null);
        }

        // Compared with the hash after the step: a null before value sets the created flag, and a
        // different value sets the changed flag.
        var before = BuildTrees.LockHash(directory);
        var started = time.GetUtcNow();
        var (run, timedOut) = await WithTimeoutAsync(
            token => gate.RunStepAsync(GenerateStage, trees.NpmCommand, GenerateArguments, directory, null, token),
            ct);
        // This duration covers only the lock step; the install reports its own.
        var durationMs = (long)(time.GetUtcNow() - started).TotalMilliseconds;

        // A null run is reported the same way as a timeout.
        if (timedOut || run is null)
        {
            return new LaneLockPackageResult(
                package, lockPath, "Failed", before, null, false, false, "timeout", null,
                ConductorMessages.Text("lane.lock.package#timeout", ("seconds", (int)timeout.TotalSeconds)),
                durationMs, null);
        }

        if (!run.Measured)
        {
            return new LaneLockPackageResult(
                package, lockPath, "Failed", before, null, false, false, "unmeasured", null,
                Failure(run), durationMs, null);
        }

        // For example, "npm error code ETIMEDOUT" gives class network, while "npm ERR! code
        // ERESOLVE" gives class npm with ERESOLVE recorded.
        if (!run.Green)
        {
            var code = NpmCodeOf(run.OutputTail);
            return new LaneLockPackageResult(
                package, lockPath, "Failed", before, null, false, false,
                code != null && NetworkCodes.Contains(code) ? "network" : "npm",
                code, Failure(run), durationMs, null);
        }

        // If npm succeeded but no lockfile can be hashed, the package fails with the not-written
        // note.
        var after = BuildTrees.LockHash(directory);
        if (after is null)
        {
            return new LaneLockPackageResult(
                package, lockPath, "Failed", before, null, false, false, "npm", null,
                ConductorMessages.Text("lane.lock.package#not.written", ("lock", lockPath)),
                durationMs, null);
        }

        // The install runs only after a lockfile exists, and the package outcome follows the
        // install result.
        var install = await InstallAsync(treePath, package, directory, ct);
        return new LaneLockPackageResult(
            package,
            lockPath,
            install.Green ? "Passed" : "Failed",
            before,
            after,
            before == null,
            !string.Equals(before, after, StringComparison.Ordinal),
            install.Green ? null : "install",
            null,
            install.Green ? null : install.Failure,
            durationMs,
            install);
    }

    private async Task<LaneLockInstall> InstallAsync(string treePath, string package, string directory, CancellationToken ct)
    {
        try
        {
            var ((hash, step), timedOut) = await WithTimeoutAsync(
                token => trees.EnsureDependenciesAsync(gate, treePath, package, null, token),
                ct);

            // A timeout is reported with the label "npm ci", as attempted and not green.
            if (timedOut)
            {
                return new LaneLockInstall(
                    "npm ci", true, false, Marker(directory), null,
                    ConductorMessages.Text("lane.lock.install#timeout", ("seconds", (int)timeout.TotalSeconds)));
            }

            // A null step means no install ran; this is reported as not attempted but green, with
            // the action from the hash result.
            if (step is null)
            {
                return new LaneLockInstall(hash.Action, false, true, Marker(directory), null, null);
            }

            return new LaneLockInstall(
                hash.Action,
                true,
                step.Run.Green,
                Marker(directory),
                step.DurationMs,
                step.Run.Green ? null : ConductorMessages.Text("lane.lock.install#failed", ("failure", Failure(step.Run))));
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex) && ex is not OperationCanceledException)
        {
            // Cancellation is excluded here, so it reaches RunAsync and is recorded there as an
            // interruption.
            return new LaneLockInstall(
                "npm ci", false, false, Marker(directory), null,
                ConductorMessages.Text("lane.lock.install#failed", ("failure", ex.Message)));
        }
    }

    /// <summary>
    /// The linked source cancels on either the caller's token or the step timeout. Any
    /// OperationCanceledException while the caller's token is not cancelled is reported as a
    /// timeout with a default value; otherwise it is rethrown.
    /// </summary>
    private async Task<(T Value, bool TimedOut)> WithTimeoutAsync<T>(Func<CancellationToken, Task<T>> step, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timer starts on each call, so every step gets the full timeout.
        limit.CancelAfter(timeout);
        try
        {
            return (await step(limit.Token), false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (default!, true);
        }
    }

    private static string? Marker(string directory)
    {
        // Returns the trimmed contents of the marker file in node_modules, or null when the file
        // is missing or cannot be read.
        var path = Path.Combine(directory, "node_modules", ".conductor-lock-sha256");
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static string? NpmCodeOf(string output)
    {
        var match = NpmCodeLine.Match(output);
        return match is { Success: true } ? match.Groups["code"].Value : null;
    }

    private static string Failure(BuildGateRun run)
    {
        // For example, a tail of "a\n\n b \n" gives last "b" and "Describe() -- b"; an empty tail
        // gives Describe() alone.
        var lines = run.OutputTail.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines is [.., var last] ? run.Describe() + " -- " + last : run.Describe();
    }

    /// <summary>
    /// Precedence is interrupted, then the first failed package, then any passed package, then
    /// skipped. For example, [Passed, Skipped] gives Passed with the given note, and [Skipped,
    /// Failed(network)] gives Failed with class network.
    /// </summary>
    private LaneLockJob Finish(LaneLockJob job, IReadOnlyList<LaneLockPackageResult> packages, string? note, bool interrupted)
    {
        var failed = packages.FirstOrDefault(p => p.Outcome == "Failed");
        string outcome;
        string? cls;
        string? finalNote;

        if (interrupted)
        {
            outcome = "Failed";
            cls = "unmeasured";
            finalNote = note;
        }
        else if (failed is not null)
        {
            outcome = "Failed";
            cls = failed.Class;
            finalNote = ConductorMessages.Text(
                "lane.lock.note#failed",
                ("package", failed.Package),
                ("failure", failed.Failure ?? failed.Class ?? "-"));
        }
        else if (packages.Any(p => p.Outcome == "Passed"))
        {
            outcome = "Passed";
            cls = null;
            finalNote = note;
        }
        else
        {
            outcome = "Skipped";
            cls = null;
            finalNote = note ?? ConductorMessages.Text("lane.lock.note#all.skipped");
        }

        return job with
        {
            Status = "done",
            FinishedAt = time.GetUtcNow(),
            Outcome = outcome,
            Class = cls,
            Note = finalNote,
            Packages = packages,
        };
    }

    private void Prune()
    {
        var cutoff = time.GetUtcNow() - Retention;
        // Removing entries from a ConcurrentDictionary while enumerating it is allowed.
        foreach (var (id, job) in jobs)
        {
            if (job.IsDone && job.FinishedAt < cutoff)
            {
                jobs.TryRemove(id, out _);
            }
        }
    }
}
