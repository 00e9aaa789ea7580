/*
 * Keeps a local copy of the agent runtime files taken from the configured sandbox Docker image,
 * and checks that copy before a job uses it. An acquisition pulls the image and resolves its repo
 * digest to a pinned reference. It then copies the consumer directory out of a throwaway container
 * into a staging directory, hashes each file, moves the result into a per-digest kit directory and
 * writes the current manifest. Concurrent callers share one in-flight acquisition, kept in flight
 * under flightSync, while acquireGate makes the acquisition body and pruning exclusive.
 * Verification rereads the manifest, rehashes the kit and compares the image id Docker reports for
 * the pinned reference; RunJob builds the entry script and environment from a verified kit.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Persistence;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Sandbox;

/// <summary>
/// Ajan calisma zamani kiti: docker imajindan cikarilan, ozetlenen ve dogrulanan dosyalar.
/// </summary>
public sealed class AgentRuntimeKitService(
    SandboxDocker docker,
    IOptions<ConductorOptions> options,
    AgentRuntimeKitRoot root,
    TimeProvider? clock = null) : IDisposable
{
    /// <summary>
    /// QueryTimeout bounds the short Docker calls (version, inspect, create, rm), PullTimeout
    /// bounds docker pull, and CopyTimeout bounds docker cp.
    /// </summary>
    public static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan PullTimeout = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan CopyTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The same options serialize the manifest in AcquireCoreAsync and deserialize it in
    /// TryReadManifest, so the written shape reads back unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Son basarili tazelik denetiminin UTC tick degeri; 0 = hic bakilmadi.</summary>
    private long lastCheckTicks;
    /// <summary>
    /// Guards the check-then-start on flight and the disposed flag, so two callers can never both
    /// start an acquisition.
    /// </summary>
    private readonly object flightSync = new();
    /// <summary>
    /// Holds the most recently started acquisition, even after it finishes; RunningFlight and
    /// Acquiring treat a completed task as no flight.
    /// </summary>
    private Flight? flight;
    /// <summary>
    /// Its token is given to each acquisition, so Dispose cancels work that callers merely joined;
    /// a caller's own token only ends that caller's wait.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// One permit: an acquisition body and PruneStaleKitsAsync never overlap, so pruning cannot
    /// delete a staging or kit directory that is still being installed.
    /// </summary>
    private readonly SemaphoreSlim acquireGate = new(1, 1);
    /// <summary>
    /// Every timestamp and the AcquireIfDueAsync wait use this clock, so an injected TimeProvider
    /// controls all time-based decisions.
    /// </summary>
    private readonly TimeProvider time = clock ?? TimeProvider.System;
    /// <summary>
    /// Set only while holding flightSync, which orders it against StartFlight.
    /// </summary>
    private bool disposed;

    public AgentRuntimeKitRoot Root => root;

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read even on 32-bit hosts; the value 0 maps to null.
    /// </summary>
    public DateTimeOffset? LastCheckedAt =>
        Interlocked.Read(ref lastCheckTicks) is { } ticks and not 0 ? new DateTimeOffset(ticks, TimeSpan.Zero) : null;

    /// <summary>
    /// Son denetimden bu yana <paramref name="maxAge"/> gecti mi; hic denetim yapilmadiysa <c>true</c>.
    /// </summary>
    public bool CheckDue(TimeSpan maxAge) =>
        LastCheckedAt is { UtcTicks: var ticks } ? time.GetUtcNow() - new DateTimeOffset(ticks, TimeSpan.Zero) >= maxAge : true;

    /// <summary>
    /// Su an suren temin; suren temin yoksa <c>null</c>. Asla temin baslatmaz.
    /// </summary>
    public AgentRuntimeKitFlight? Acquiring =>
        Volatile.Read(ref flight) is { Task.IsCompleted: false } running ? running.View : null;

    /// <summary>
    /// Suren temine katilir, yoksa yenisini baslatir.
    /// </summary>
    public async Task<AgentRuntimeKitAcquisition> AcquireAsync(string initiator, CancellationToken ct)
    {
        // The initiator is recorded only when this call starts the flight; when it joins a running
        // one, the existing initiator stays.
        Task<AgentRuntimeKitAcquisition> task;
        lock (flightSync) task = RunningFlight() ?? StartFlight(initiator);
        // Cancelling ct abandons only this caller's wait; the shared acquisition keeps running for
        // other waiters.
        return await task.WaitAsync(ct);
    }

    /// <summary>
    /// Suren temin varsa ona katilir; yoksa kit yok ya da <paramref name="maxAge"/>'e gore eskiyse
    /// yeni temin baslatir, aksi halde <c>null</c> doner. En fazla <paramref name="wait"/> beklenir;
    /// zaman asiminda <c>kit.acquire.timeout</c> atilir.
    /// </summary>
    public async Task<AgentRuntimeKitAcquisition?> AcquireIfDueAsync(
        TimeSpan? maxAge, TimeSpan wait, CancellationToken ct)
    {
        Task<AgentRuntimeKitAcquisition> task;
        // The running check, the Due check and the start happen under one lock, so no other caller
        // can start a flight between deciding and starting.
        lock (flightSync)
        {
            if (RunningFlight() is { } running)
                task = running;
            else if (!Due(maxAge))
                return null;           // kit gecerli + tazelik yeterli: bekleme yok
            else
                task = StartFlight("is");
        }

        // On timeout, JoinedOrTimeoutAsync gets the raw task as well and can return its result if
        // it finished during the race; cancellation of ct surfaces as OperationCanceledException
        // and is not turned into the timeout error.
        return await JoinedOrTimeoutAsync(task, task.WaitAsync(wait, time, ct), () => AcquireTimeout(wait));
    }

    internal static ConductorException AcquireTimeout(TimeSpan wait)
    {
        // For a wait of 12.345 seconds, the parameter holds 12.3 and the message text also shows
        // "12.3".
        var seconds = Math.Round(wait.TotalSeconds, 1);
        return (ConductorError.Instrument("sandbox.kit.acquire.timeout",
            ConductorMessages.Text("sandbox.kit.acquire.timeout", ("seconds", wait.TotalSeconds.ToString("0.#")))) with
        { Extensions = ErrorParams.Of(("seconds", seconds)) }).ToException();
    }

    /// <summary>
    /// Bekleme zaman asimina ugradiginda katilinan temin o arada bittiyse sonucunu doner;
    /// bitmediyse <paramref name="timeout"/> ile uretilen hata atilir.
    /// </summary>
    internal static async Task<T> JoinedOrTimeoutAsync<T>(
        Task<T> joined, Task<T> waiting, Func<ConductorException> timeout)
    {
        // Only TimeoutException from the bounded wait is handled; a fault of the acquisition
        // itself propagates unchanged.
        try
        {
            return await waiting;
        }
        catch (TimeoutException)
        {
            // Awaiting the completed task returns its result or rethrows its own failure, rather
            // than reporting a timeout that did not matter.
            if (joined.IsCompleted) return await joined;
            throw timeout();
        }
    }

    /// <summary>
    /// Due when no manifest file exists (no kit and no read error), or when maxAge is given and
    /// CheckDue says so. An unreadable manifest with a null maxAge is not due. Because
    /// lastCheckTicks starts at 0, any non-null maxAge makes the first call after startup due.
    /// </summary>
    private bool Due(TimeSpan? maxAge) =>
        (TryReadManifest(out var unreadable) is null && unreadable is null) ||
        (maxAge is { } threshold && CheckDue(threshold));

    /// <summary>Cagiran <see cref="flightSync"/>'i tutar.</summary>
    private Task<AgentRuntimeKitAcquisition>? RunningFlight() =>
        flight is { Task: { IsCompleted: false } task } ? task : null;

    /// <summary>
    /// The caller holds flightSync.
    /// </summary>
    private Task<AgentRuntimeKitAcquisition> StartFlight(string initiator)
    {
        if (disposed)
            throw ConductorError.Instrument("sandbox.kit.acquire.stopped",
                ConductorMessages.Text("sandbox.kit.acquire.stopped")).ToException();

        // The disposed check above keeps Token from being read after Dispose has disposed the
        // source, where it would throw.
        var token = lifetime.Token;
        // Taken before the gate wait, so the view reports when the request began, including any
        // time spent queued behind pruning.
        var startedAt = time.GetUtcNow();
        // Task.Run returns at once, so flightSync is held only while starting, never during Docker
        // calls.
        var task = Task.Run(async () =>
        {
            await acquireGate.WaitAsync(token);
            try { return await AcquireCoreAsync(token); }
            finally { acquireGate.Release(); }
        }, token);
        // Kimsenin beklemedigi hatali bir temin gozlemlenmemis istisna birakmasin.
        _ = task.ContinueWith(static t => t.Exception,
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        // Published before the lock is released, so the next caller under flightSync sees this
        // task and joins it.
        Volatile.Write(ref flight, new Flight(task, new AgentRuntimeKitFlight(startedAt, initiator)));
        return task;
    }

    /// <summary>
    /// Order matters: the prior manifest is read before anything changes, so priorDigest and
    /// FirstAcquiredAt describe the kit as it was.
    /// </summary>
    private async Task<AgentRuntimeKitAcquisition> AcquireCoreAsync(CancellationToken ct)
    {
        var image = options.Value.Sandbox.Image;
        var repository = AgentRuntimeKit.Repository(image);
        var prior = TryReadManifest(out _);
        var priorDigest = prior?.Digest;
        // Without this probe, a stopped daemon would make LocalDigestAsync report the image as
        // absent and produce a misleading image error.
        await EnsureDaemonAsync(ct);
        // Whether the image is already local decides if a failed pull is fatal or only a warning.
        var before = await LocalDigestAsync(image, repository, ct);

        string? warning = null;
        AgentRuntimeKitPullFailure? pullFailure = null;

        // With a local image present, a failed pull continues on the local copy; warning stays
        // set, so lastCheckTicks is not advanced.
        var pull = await DockerAsync(["pull", image], PullTimeout, "sandbox.kit.image.unavailable", ct);
        if (!pull.Success)
        {
            // FirstLine prefers stderr over stdout and shortens and redacts the text.
            pullFailure = new AgentRuntimeKitPullFailure(pull.ExitCode, FirstLine(pull.Stderr, pull.Stdout));
            var reason = $"docker pull exit {pullFailure.ExitCode}: {pullFailure.Output}";
            if (!before.Present)
                throw (ConductorError.Instrument("sandbox.kit.image.unavailable",
                    ConductorMessages.Text("sandbox.kit.image.unavailable#pull.failed",
                        ("image", image), ("reason", reason)))
                    with { Extensions = ImageUnavailable("pull.failed", image: image,
                        exitCode: pullFailure.ExitCode, output: pullFailure.Output) }).ToException();
            warning = $"docker pull basarisiz, tazelik dogrulanamadi; yerel imajla devam ({reason}).";
        }

        // Inspected again because a successful pull may have moved the tag to a different digest
        // than before.
        var after = await LocalDigestAsync(image, repository, ct);
        if (!after.Present)
            throw (ConductorError.Instrument("sandbox.kit.image.unavailable",
                ConductorMessages.Text("sandbox.kit.image.unavailable#after.pull", ("image", image)))
                with { Extensions = ImageUnavailable("after.pull", image: image) }).ToException();
        // The digest names both the pinned reference and the kit directory, so an image without a
        // matching repo digest cannot be installed.
        if (!AgentRuntimeKit.IsDigest(after.Digest))
            throw (ConductorError.Rejected("sandbox.kit.digest.absent",
                ConductorMessages.Text("sandbox.kit.digest.absent", ("image", image)))
                with { Extensions = ErrorParams.Of(("image", image)) }).ToException();

        var newDigest = after.Digest!;
        var pinnedRef = $"{repository}@{newDigest}";
        // This id is stored in the manifest, and VerifyAsync later compares it with what Docker
        // reports for the same pinned reference.
        var imageId = await ImageIdAsync(pinnedRef, ct)
            ?? throw (ConductorError.Instrument("sandbox.kit.image.unavailable",
                ConductorMessages.Text("sandbox.kit.image.unavailable#pin.unresolved", ("pinnedRef", pinnedRef)))
                with { Extensions = ImageUnavailable("pin.unresolved", pinnedRef: pinnedRef) }).ToException();

        var kitDir = root.KitDir(newDigest);
        // A fresh GUID per attempt keeps staging names distinct; the ".staging-" prefix is what
        // PruneStaleKitsAsync removes if one is left behind.
        var staging = Path.Combine(root.Path, $".staging-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(staging);
            await ExtractAsync(pinnedRef, staging, ct);
            // Hashes come from the staging copy, before it is moved, and become the manifest's
            // file list.
            var files = Hash(staging);
            var reinstalled = Install(staging, kitDir, files);
            var manifest = new AgentRuntimeKitManifest(image, pinnedRef, newDigest, imageId,
                FirstAcquiredAt(prior, newDigest), files);
            // Written only after Install succeeds, so the manifest never names a kit directory
            // that is not yet in place.
            AtomicFile.WriteAllText(root.CurrentManifest, JsonSerializer.Serialize(manifest, Json));
            // Tazelik yalnizca pull basariliysa dogrulanmis sayilir.
            if (warning is null)
                Interlocked.Exchange(ref lastCheckTicks, time.GetUtcNow().UtcTicks);
            // reinstalled is false when the existing kit directory already matched the staged
            // files exactly.
            return new AgentRuntimeKitAcquisition(manifest, kitDir, priorDigest, warning, reinstalled)
            { PullFailure = pullFailure };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become disk.unavailable here; ConductorExceptions from
            // extraction propagate as they are.
            throw (ConductorError.Instrument("sandbox.kit.disk.unavailable",
                ConductorMessages.Text("sandbox.kit.disk.unavailable#install", ("error", ex.Message)))
                with { Extensions = DiskUnavailable(null, ex.Message) }).ToException();
        }
        finally
        {
            // Runs on every path; after a successful Install the staging directory has been moved
            // away, so nothing is left to delete.
            TryDelete(staging);
        }
    }

    /// <summary>
    /// If the prior manifest has the same digest and a set ExtractedAtUtc, that original time is
    /// kept; a new digest or a missing prior gets the current time.
    /// </summary>
    private DateTimeOffset FirstAcquiredAt(AgentRuntimeKitManifest? prior, string digest) =>
        prior is { } previous && previous.Digest == digest && previous.ExtractedAtUtc != default
            ? previous.ExtractedAtUtc
            : time.GetUtcNow();

    /// <summary>
    /// Gecerli kit disindaki kit dizinlerini ve yarim kalmis ara dizinleri siler; silinenlerin adlarini doner.
    /// </summary>
    public async Task<IReadOnlyList<string>> PruneStaleKitsAsync(CancellationToken ct)
    {
        // Holding the gate means no acquisition is staging or installing while directories are
        // removed.
        await acquireGate.WaitAsync(ct);
        try
        {
            var current = TryReadManifest(out _);
            // With no valid manifest there is no current kit to keep, so nothing is deleted.
            if (current is null || !Directory.Exists(root.Path))
                return Array.Empty<string>();

            // A directory counts as a kit when "sha256:" plus its name passes IsDigest; only the
            // one matching the current digest's hex survives.
            var keep = AgentRuntimeKit.DigestHex(current.Digest);
            var removed = new List<string>();
            // ToList takes the listing first, so deleting entries does not disturb the
            // enumeration.
            foreach (var dir in Directory.EnumerateDirectories(root.Path).ToList())
            {
                var name = Path.GetFileName(dir);
                var stale = name.StartsWith(".staging-", StringComparison.Ordinal)
                    || name.Contains(".old-", StringComparison.Ordinal)
                    || (AgentRuntimeKit.IsDigest("sha256:" + name) && name != keep);
                if (!stale)
                    continue;

                TryDelete(dir);
                // TryDelete swallows errors, so only directories that are really gone are
                // reported.
                if (!Directory.Exists(dir))
                    removed.Add(name);
            }

            return removed;
        }
        finally
        {
            acquireGate.Release();
        }
    }

    /// <summary>
    /// A failed inspect, such as for an image that is not local, counts as absent. Output that is
    /// not a JSON array counts as present without a digest. For RepoDigests ["repo@sha256:abc"] and
    /// repository "repo", the prefix "repo@" yields "sha256:abc".
    /// </summary>
    private async Task<Local> LocalDigestAsync(string image, string repository, CancellationToken ct)
    {
        var probe = await DockerAsync(["image", "inspect", "--format", "{{json .RepoDigests}}", image], QueryTimeout,
            "sandbox.kit.docker.unreachable", ct);
        if (!probe.Success)
            return new Local(false, null);

        string[] digests;
        try
        {
            digests = JsonSerializer.Deserialize<string[]>(probe.Stdout.Trim()) ?? [];
        }
        catch (JsonException)
        {
            digests = [];
        }

        var prefix = repository + "@";
        var match = digests.FirstOrDefault(d => d.StartsWith(prefix, StringComparison.Ordinal));
        return new Local(true, match?[prefix.Length..]);
    }

    /// <summary>
    /// docker create makes a container without starting it, only so that docker cp can read the
    /// image's files.
    /// </summary>
    private async Task ExtractAsync(string pinnedRef, string staging, CancellationToken ct)
    {
        var create = await DockerAsync(["create", pinnedRef], QueryTimeout, "sandbox.kit.extract.failed", ct);
        // On success create prints the new container id on stdout; an empty id is treated as a
        // failure too.
        var containerId = create.Stdout.Trim();
        if (!create.Success || containerId.Length == 0)
        {
            var output = FirstLine(create.Stderr, create.Stdout);
            throw (ConductorError.Instrument("sandbox.kit.extract.failed",
                ConductorMessages.Text("sandbox.kit.extract.failed#create",
                    ("pinnedRef", pinnedRef), ("exitCode", create.ExitCode), ("output", output)))
                with { Extensions = ExtractFailed("create", pinnedRef, exitCode: create.ExitCode, output: output) }).ToException();
        }

        try
        {
            // The trailing "/." copies the directory's contents rather than the directory itself,
            // and HostPath turns the staging path into the form the Docker shell expects.
            var copy = await DockerAsync(["cp", containerId + ":/agent-runtime/consumer/.", docker.HostPath(staging)],
                CopyTimeout, "sandbox.kit.extract.failed", ct);
            if (!copy.Success)
            {
                var output = FirstLine(copy.Stderr, copy.Stdout);
                throw (ConductorError.Instrument("sandbox.kit.extract.failed",
                    ConductorMessages.Text("sandbox.kit.extract.failed#copy",
                        ("kitPath", "/agent-runtime/consumer/"), ("pinnedRef", pinnedRef),
                        ("exitCode", copy.ExitCode), ("output", output)))
                    with { Extensions = ExtractFailed("copy", pinnedRef, "/agent-runtime/consumer/",
                        exitCode: copy.ExitCode, output: output) }).ToException();
            }
        }
        finally
        {
            try
            {
                // Uses CancellationToken.None so the container is removed even after the caller
                // cancelled; failures here are ignored so they do not replace the original error.
                await DockerAsync(["rm", "-f", containerId], QueryTimeout, "sandbox.kit.extract.failed", CancellationToken.None);
            }
            catch (ConductorException)
            {
            }
        }

        // Checked after cleanup: a copy that succeeded but lacks the entry script is still not a
        // usable kit.
        if (!File.Exists(Path.Combine(staging, "run-job.sh")))
            throw (ConductorError.Instrument("sandbox.kit.extract.failed",
                ConductorMessages.Text("sandbox.kit.extract.failed#entry",
                    ("kitPath", "/agent-runtime/consumer/"), ("entryScript", "run-job.sh"), ("pinnedRef", pinnedRef)))
                with { Extensions = ExtractFailed("entry", pinnedRef, "/agent-runtime/consumer/", "run-job.sh") }).ToException();
    }

    /// <summary>
    /// <c>kitDir</c>'i iki tasima ile degistirir; icerik zaten ayniysa dokunmaz ve <c>false</c> doner.
    /// </summary>
    private static bool Install(string staging, string kitDir, IReadOnlyList<AgentRuntimeKitFile> files)
    {
        // Both lists come from Hash, sorted by ordinal path, so SequenceEqual compares matching
        // entries position by position.
        if (Directory.Exists(kitDir))
        {
            var current = Hash(kitDir);
            if (current.SequenceEqual(files))
                return false;
        }

        // For example kitDir plus ".old-" plus eight hex characters of a GUID; between the two
        // moves, kitDir briefly does not exist.
        var obsolete = kitDir + ".old-" + Guid.NewGuid().ToString("N")[..8];
        if (Directory.Exists(kitDir))
            Directory.Move(kitDir, obsolete);
        try
        {
            Directory.Move(staging, kitDir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Eski kit geri tasinir: eski ama tutarli kit, hic kit olmamasindan iyidir.
            if (!Directory.Exists(kitDir) && Directory.Exists(obsolete)) Directory.Move(obsolete, kitDir);
            // The rethrown error is turned into disk.unavailable by AcquireCoreAsync.
            throw;
        }
        // Leftovers from a failed delete carry ".old-" in their name and are swept by
        // PruneStaleKitsAsync.
        TryDelete(obsolete);
        return true;
    }

    public void Dispose()
    {
        // The flag is set under flightSync so StartFlight cannot pass its disposed check and then
        // read a disposed token source.
        lock (flightSync)
        {
            if (disposed)
                return;
            disposed = true;
        }

        // Cancelling stops a running acquisition at its next token check; later calls are refused
        // by StartFlight.
        lifetime.Cancel();
        lifetime.Dispose();
    }

    /// <summary>
    /// Three outcomes: no file gives null with no reason; a valid manifest returns it; a read,
    /// parse or content problem gives null plus the reason, so callers can tell "absent" from
    /// "broken".
    /// </summary>
    private AgentRuntimeKitManifest? TryReadManifest(out Unreadable? unreadable)
    {
        unreadable = null;
        var manifestPath = root.CurrentManifest;
        try
        {
            if (!File.Exists(manifestPath))
                return null;

            var manifest = JsonSerializer.Deserialize<AgentRuntimeKitManifest>(File.ReadAllText(manifestPath), Json);
            unreadable = Invalid(manifest);
            return unreadable is null ? manifest : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            unreadable = new Unreadable(
                ConductorMessages.Text("sandbox.kit.manifest.unreadable#read", ("path", manifestPath), ("error", ex.Message)),
                ManifestUnreadable("read", manifestPath, ex.Message));
            return null;
        }
    }

    /// <summary>
    /// Checks run in order: required fields, then a digest that ends the pinned reference, then
    /// file paths.
    /// </summary>
    private Unreadable? Invalid(AgentRuntimeKitManifest? manifest)
    {
        var manifestPath = root.CurrentManifest;
        if (manifest is null || manifest.Files is null || string.IsNullOrEmpty(manifest.PinnedRef) ||
            string.IsNullOrEmpty(manifest.ImageId))
            return new Unreadable(
                ConductorMessages.Text("sandbox.kit.manifest.unreadable#fields", ("manifest", manifestPath)),
                ManifestUnreadable("fields", manifest: manifestPath));

        if (!AgentRuntimeKit.IsDigest(manifest.Digest) ||
            !manifest.PinnedRef.EndsWith("@" + manifest.Digest, StringComparison.Ordinal))
            return new Unreadable(
                ConductorMessages.Text("sandbox.kit.manifest.unreadable#pin",
                    ("pinnedRef", manifest.PinnedRef), ("digest", manifest.Digest), ("manifest", manifestPath)),
                ManifestUnreadable("pin", manifest: manifestPath, pinnedRef: manifest.PinnedRef, digest: manifest.Digest));

        // Rejects empty, rooted, "." and ".." segments, so joining a manifest path to kitDir stays
        // inside it; "a/../b" and "a//b" both fail.
        var bad = manifest.Files.FirstOrDefault(f =>
            string.IsNullOrEmpty(f.Path) || Path.IsPathRooted(f.Path) ||
            f.Path.Split('/').Any(static s => s is "" or "." or ".."));
        if (bad is not null)
            return new Unreadable(
                ConductorMessages.Text("sandbox.kit.manifest.unreadable#path", ("path", bad.Path), ("manifest", manifestPath)),
                ManifestUnreadable("path", bad.Path, manifest: manifestPath));

        return null;
    }

    /// <summary>
    /// Checks disk only, without Docker. IO errors yield Unmeasured instead of Failed, since the
    /// files could not be judged at all.
    /// </summary>
    public AgentRuntimeKitVerification VerifyFiles()
    {
        var manifest = TryReadManifest(out var unreadable);
        if (manifest is null)
        {
            if (unreadable is not null)
                return Failed("sandbox.kit.manifest.unreadable", unreadable.Detail, null, null,
                    unreadable.Params);
            return Failed("sandbox.kit.absent",
                ConductorMessages.Text("sandbox.kit.absent", ("manifest", root.CurrentManifest)), null, null,
                ErrorParams.Of(("manifest", root.CurrentManifest)));
        }

        var kitDir = root.KitDir(manifest.Digest);
        try
        {
            if (FileProblem(manifest, kitDir) is { } bad)
                return Failed(bad.Code, bad.Detail, manifest, kitDir, bad.Params);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new AgentRuntimeKitVerification(AgentRuntimeKitVerdict.Unmeasured, "sandbox.kit.disk.unavailable",
                ConductorMessages.Text("sandbox.kit.disk.unavailable#read", ("kitDir", kitDir), ("error", ex.Message)), manifest, kitDir)
            { Params = DiskUnavailable(kitDir, ex.Message) };
        }

        return new AgentRuntimeKitVerification(AgentRuntimeKitVerdict.Verified, null,
            $"{manifest.PinnedRef}: kit dosyalari dogrulandi ({manifest.Files.Count} dosya, {kitDir}).", manifest, kitDir);
    }

    public async Task<AgentRuntimeKitVerification> VerifyAsync(CancellationToken ct)
    {
        // The file check comes first; the image is only examined for a kit whose files match.
        var files = VerifyFiles();
        if (!files.Verified)
            return files;

        var manifest = files.Kit!;
        var kitDir = files.KitDir!;
        string? imageId;
        try
        {
            imageId = await ImageIdAsync(manifest.PinnedRef, ct);
            // A null id is ambiguous, so the daemon probe separates an unreachable daemon
            // (Unmeasured, via the catch) from an image that is really missing (Failed).
            if (imageId is null)
                await EnsureDaemonAsync(ct);
        }
        catch (ConductorException ex)
        {
            return new AgentRuntimeKitVerification(AgentRuntimeKitVerdict.Unmeasured, ex.Code, ex.Message, manifest, kitDir)
            { Params = ex.Extensions };
        }

        if (imageId is null)
            return Failed("sandbox.kit.image.missing",
                ConductorMessages.Text("sandbox.kit.image.missing", ("shell", docker.ShellName), ("pinnedRef", manifest.PinnedRef)), manifest, kitDir,
                ErrorParams.Of(("shell", docker.ShellName), ("pinnedRef", manifest.PinnedRef)));

        // A pinned reference resolving to a different image id means the local image no longer
        // matches the extracted kit.
        if (!string.Equals(imageId, manifest.ImageId, StringComparison.Ordinal))
            return Failed("sandbox.kit.image.mismatch",
                ConductorMessages.Text("sandbox.kit.image.mismatch", ("pinnedRef", manifest.PinnedRef), ("imageId", imageId), ("kitImageId", manifest.ImageId)), manifest, kitDir,
                ErrorParams.Of(("pinnedRef", manifest.PinnedRef), ("imageId", imageId), ("kitImageId", manifest.ImageId)));

        return new AgentRuntimeKitVerification(AgentRuntimeKitVerdict.Verified, null,
            ConductorMessages.Text("sandbox.kit.verified", ("pinnedRef", manifest.PinnedRef), ("files", manifest.Files.Count), ("kitDir", kitDir)), manifest, kitDir)
        { Params = ErrorParams.Of(("pinnedRef", manifest.PinnedRef), ("files", manifest.Files.Count), ("kitDir", kitDir)) };
    }

    public async Task<AgentRuntimeRunJob> RequireRunJobAsync(string identityFile, CancellationToken ct)
    {
        var verified = await VerifyAsync(ct);
        // Any verdict other than Verified, including Unmeasured, becomes an exception.
        if (!verified.Verified) throw verified.ToError().ToException();
        return RunJob(verified.Kit!, verified.KitDir!, identityFile);
    }

    public AgentRuntimeRunJob RunJob(AgentRuntimeKitManifest kit, string kitDir, string identityFile)
    {
        var identity = Path.GetFullPath(identityFile);
        // The data root is the parent of the kit root; with kit root "/data/kits" it is "/data".
        var dataRoot = Path.GetFullPath(Path.GetDirectoryName(Path.GetFullPath(root.Path))!);
        // "/data/id.json" is accepted, while "/data/kits/x" (inside the kit root) and "/etc/x"
        // (outside the data root) are rejected.
        if (!IsUnder(identity, dataRoot) || IsUnder(identity, Path.GetFullPath(root.Path)))
            throw ConductorError.Rejected("sandbox.kit.identity.outside",
                ConductorMessages.Text("sandbox.kit.identity.outside", ("dataRoot", dataRoot), ("kitRoot", root.Path), ("identity", identity))).ToException();

        // The job gets the pinned reference, not the tag, so it runs the exact image the kit came
        // from.
        return new AgentRuntimeRunJob(
            docker.HostPath(Path.Combine(kitDir, "run-job.sh")),
            new Dictionary<string, string>
            {
                ["AGENT_RUNTIME_IMAGE"] = kit.PinnedRef,
                ["AGENT_RUNTIME_CONFIG"] = docker.HostPath(identity)
            });
    }

    /// <summary>
    /// Present with a null Digest means the image exists locally but no repo digest matched.
    /// </summary>
    private sealed record Local(bool Present, string? Digest);
    private sealed record Unreadable(string Detail, IReadOnlyDictionary<string, object?> Params);
    private sealed record Flight(Task<AgentRuntimeKitAcquisition> Task, AgentRuntimeKitFlight View);

    private static IReadOnlyDictionary<string, object?> ManifestUnreadable(string reason, string? path = null,
        string? error = null, string? manifest = null, string? pinnedRef = null, string? digest = null) =>
        ErrorParams.Of(("reason", reason), ("path", path), ("error", error), ("manifest", manifest),
            ("pinnedRef", pinnedRef), ("digest", digest));

    internal static IReadOnlyDictionary<string, object?> DiskUnavailable(string? kitDir, string error) =>
        ErrorParams.Of(("kitDir", kitDir), ("error", error));

    private IReadOnlyDictionary<string, object?> DockerUnreachable(string reason, int? exitCode = null,
        string? output = null, string? error = null) =>
        ErrorParams.Of(("reason", reason), ("shell", docker.ShellName), ("exitCode", exitCode),
            ("output", output), ("error", error));

    internal static IReadOnlyDictionary<string, object?> ImageUnavailable(string reason, string? image = null,
        string? pinnedRef = null, int? exitCode = null, string? output = null, string? error = null) =>
        ErrorParams.Of(("reason", reason), ("image", image), ("pinnedRef", pinnedRef),
            ("exitCode", exitCode), ("output", output), ("error", error));

    internal static IReadOnlyDictionary<string, object?> ExtractFailed(string reason, string? pinnedRef = null,
        string? kitPath = null, string? entryScript = null, int? exitCode = null, string? output = null,
        string? error = null) =>
        ErrorParams.Of(("reason", reason), ("pinnedRef", pinnedRef), ("kitPath", kitPath),
            ("entryScript", entryScript), ("exitCode", exitCode), ("output", output), ("error", error));

    /// <summary>
    /// Gives timeout errors the parameter shape of their code; any other code gets no parameters.
    /// </summary>
    private IReadOnlyDictionary<string, object?>? DockerTimeout(string code, string error) => code switch
    {
        "sandbox.kit.docker.unreachable" => DockerUnreachable("timeout", error: error),
        "sandbox.kit.image.unavailable" => ImageUnavailable("timeout", error: error),
        "sandbox.kit.extract.failed" => ExtractFailed("timeout", error: error),
        _ => null
    };

    /// <summary>
    /// Asks for the server version, which fails when the client cannot reach the daemon.
    /// </summary>
    private async Task EnsureDaemonAsync(CancellationToken ct)
    {
        var probe = await DockerAsync(["version", "--format", "{{.Server.Version}}"], QueryTimeout, "sandbox.kit.docker.unreachable", ct);
        if (!probe.Success)
        {
            var reason = FirstLine(probe.Stderr, probe.Stdout);
            throw (ConductorError.Instrument("sandbox.kit.docker.unreachable",
                ConductorMessages.Text("sandbox.kit.docker.unreachable#daemon",
                    ("shell", docker.ShellName), ("exitCode", probe.ExitCode), ("output", reason)))
                with { Extensions = DockerUnreachable("daemon", probe.ExitCode, reason) }).ToException();
        }
    }

    /// <summary>
    /// Returns null both when inspect fails and when it prints nothing.
    /// </summary>
    private async Task<string?> ImageIdAsync(string reference, CancellationToken ct)
    {
        var probe = await DockerAsync(["image", "inspect", "--format", "{{.Id}}", reference], QueryTimeout,
            "sandbox.kit.docker.unreachable", ct);
        var id = probe.Stdout.Trim();
        return probe.Success && id.Length > 0 ? id : null;
    }

    /// <summary>
    /// Ordinal ordering makes the list independent of filesystem enumeration order, so lists from
    /// different directories compare equal when their contents match.
    /// </summary>
    private static List<AgentRuntimeKitFile> Hash(string dir) =>
        RelativeFiles(dir)
            .OrderBy(static f => f, StringComparer.Ordinal)
            .Select(f => new AgentRuntimeKitFile(f, Sha256(Path.Combine(dir, f.Replace('/', Path.DirectorySeparatorChar)))))
            .ToList();

    /// <summary>
    /// Separators are normalized to '/', matching the form used in the manifest.
    /// </summary>
    private static IEnumerable<string> RelativeFiles(string dir) =>
        Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(dir, f).Replace(Path.DirectorySeparatorChar, '/'));

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Lowercase hex, so comparisons with stored hashes can be ordinal.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Translates a timeout into a ConductorException carrying the caller's code, and failures to
    /// start Docker into docker.unreachable with a redacted message; other exceptions, such as
    /// cancellation, pass through.
    /// </summary>
    private async Task<ProcessResult> DockerAsync(
        IReadOnlyList<string> args, TimeSpan timeout, string code, CancellationToken ct)
    {
        try
        {
            return await docker.RunAsync(args, timeout, ct);
        }
        catch (TimeoutException ex)
        {
            throw new ConductorException(ConductorError.Instrument(code,
                ConductorMessages.Text("sandbox.kit.docker.timeout", ("error", ex.Message)))
                with { Extensions = DockerTimeout(code, ex.Message) }, ex);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            var reason = SecretRedaction.Apply(ex.Message);
            throw new ConductorException(ConductorError.Instrument("sandbox.kit.docker.unreachable",
                ConductorMessages.Text("sandbox.kit.docker.unreachable#start",
                    ("shell", docker.ShellName), ("error", reason)))
                with { Extensions = DockerUnreachable("start", error: reason) }, ex);
        }
    }

    private static string FirstLine(params string[] texts)
    {
        // Takes the first non-empty text and its first line: empty stderr and stdout "error:
        // x\nmore" give "error: x".
        var raw = texts.Select(t => t.Trim()).FirstOrDefault(t => t.Length > 0)?.Split('\n')[0].Trim()
                  ?? ConductorMessages.Text("sandbox.output.none");
        var clean = SecretRedaction.Apply(raw);
        // Text longer than 200 characters is cut to 200 plus "...".
        return clean.Length > 200 ? clean[..200] + "..." : clean;
    }

    private static void TryDelete(string dir)
    {
        try
        {
            // Deletes recursively; an IO or access error leaves the directory in place without
            // reporting it.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Appending a separator stops "/data2/x" from counting as under "/data"; the comparison
    /// ignores case.
    /// </summary>
    private static bool IsUnder(string path, string dir) =>
        path.StartsWith(dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);

    private static AgentRuntimeKitVerification Failed(string code, string detail,
        AgentRuntimeKitManifest? kit, string? kitDir, IReadOnlyDictionary<string, object?>? parameters = null) =>
        new(AgentRuntimeKitVerdict.Failed, code, detail, kit, kitDir) { Params = parameters };

    private static (string Code, string Detail, IReadOnlyDictionary<string, object?> Params)? FileProblem(
        AgentRuntimeKitManifest manifest, string kitDir)
    {
        // The first problem found is returned: a missing directory, then a missing or changed file
        // in manifest order, then extra files.
        if (!Directory.Exists(kitDir))
            return ("sandbox.kit.file.missing",
                ConductorMessages.Text("sandbox.kit.file.missing#dir", ("kitDir", kitDir)), ErrorParams.Of(("path", null), ("kitDir", kitDir)));

        foreach (var file in manifest.Files)
        {
            var path = Path.Combine(kitDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
                return ("sandbox.kit.file.missing",
                    ConductorMessages.Text("sandbox.kit.file.missing#file", ("path", file.Path), ("kitDir", kitDir)),
                    ErrorParams.Of(("path", file.Path), ("kitDir", kitDir)));

            if (!string.Equals(Sha256(path), file.Sha256, StringComparison.Ordinal))
                return ("sandbox.kit.file.modified",
                    ConductorMessages.Text("sandbox.kit.file.modified", ("path", file.Path), ("kitDir", kitDir)),
                    ErrorParams.Of(("path", file.Path), ("kitDir", kitDir)));
        }

        // Manifest paths are matched against disk paths ignoring case when looking for extra
        // files.
        var expected = manifest.Files.Select(static f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unexpected = RelativeFiles(kitDir).Where(f => !expected.Contains(f)).ToList();
        // At most five extra names go into the message and parameters, while any extra file at all
        // fails the check.
        var shown = unexpected.Take(5).ToList();
        if (unexpected.Count > 0)
            return ("sandbox.kit.file.unexpected",
                ConductorMessages.Text("sandbox.kit.file.unexpected",
                    ("files", string.Join(", ", shown)), ("kitDir", kitDir)), ErrorParams.Of(("files", shown), ("kitDir", kitDir)));

        return null;
    }
}
