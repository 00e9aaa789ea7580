/*
 * Holds the injected dependencies and in-memory state that the rest of the partial BuildService
 * works on: a concurrency-limited run queue, a lock for joining concurrent requests of the same
 * measurement, two concurrent maps of entries not yet written, and a single-slot WSL host lock
 * with a per-key map of held processes. The constructor derives the optional run timeout and the
 * queue width from ConductorOptions. DrainAsync hands shutdown draining straight to that queue.
 */
using System.Collections.Concurrent;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>BuildService'in durumu: DI'nin verdigi bagimliliklar, kuyruk ve bellekteki yazilamamis kayitlar.</summary>
public sealed partial class BuildService : IShutdownDrain
{
    private readonly IBuildJobStore store;
    private readonly DispatchBuildGate gate;
    private readonly BuildTrees trees;
    private readonly IOptions<ConductorOptions> options;
    private readonly string resultsRoot;
    private readonly CancellationToken stopping;
    private readonly ILogger<BuildService> log;
    private readonly IBuildSubjectItemInputs? subjectItems;
    private readonly ConductorSettings? settings;
    private readonly TimeSpan? timeout;
    private readonly BuildQueue queue;
    // Ayni olcumun eszamanli istekleri tek ise katilsin diye baslatma kilidi.
    private readonly object shareGate = new();
    /// <summary>
    /// Concurrent dictionaries let entries be added and removed from several threads without taking
    /// shareGate.
    /// </summary>
    private readonly ConcurrentDictionary<(string JobId, string DispatchId), string> unwrittenReads = new();
    private readonly ConcurrentDictionary<string, BuildJobRecord> unwrittenFinals = new();
    // WSL ana makinesi: Linux kolu adimlari sirayla; tutulan wsl.exe surecleri is basina.
    private readonly SemaphoreSlim wslHost = new(1, 1);
    /// <summary>
    /// Pairs the cancellation source with the running task, so a hold can be signalled to stop and
    /// then awaited.
    /// </summary>
    private readonly ConcurrentDictionary<string, (CancellationTokenSource Stop, Task Run)> wslHolds = new();

    public BuildService(IBuildJobStore store, DispatchBuildGate gate, BuildTrees trees, IOptions<ConductorOptions> options,
        string resultsRoot, CancellationToken stopping, ILogger<BuildService> log,
        IBuildSubjectItemInputs? subjectItems = null, ConductorSettings? settings = null)
    {
        this.store = store;
        this.gate = gate;
        this.trees = trees;
        this.options = options;
        this.resultsRoot = resultsRoot;
        this.stopping = stopping;
        this.log = log;
        this.subjectItems = subjectItems;
        this.settings = settings;
        // A TimeoutMinutes of zero or less yields a null timeout, meaning no limit; for example 30
        // becomes a 30-minute TimeSpan.
        var minutes = options.Value.BuildService.TimeoutMinutes;
        timeout = minutes > 0 ? TimeSpan.FromMinutes(minutes) : null;
        // The queue width comes from BuildService.MaxConcurrent.
        queue = new BuildQueue(options.Value.BuildService.MaxConcurrent);
    }

    /// <summary>Kapanista kuyruktaki kosumlarin bitmesini bekler.</summary>
    public Task DrainAsync(CancellationToken cancellationToken) => queue.DrainAsync(cancellationToken);
}
