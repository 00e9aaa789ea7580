/*
 * Runs one CLI probe arm against a model loaded in LM Studio. The steps are: health gate, scenario
 * read, unload of anything already loaded, a fresh load at the requested context, the arm run,
 * then an environment record and a final unload. Failures before the arm starts return a blocked
 * result instead of throwing, except cancellation and health-gate errors. All steps add to one
 * warning list, which ends up in the result with the disk config summary, the GPU-idle flag and
 * the total unload count.
 */
using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Orchestration.Fixtures;

namespace PriroTec.Conductor.Probes;

public abstract partial class CliProbeExecutionBase<TScenario>
{
    /// <summary>Saglik kapisi, temiz yukleme, kol kosusu, bosaltma ve ortam kaydi; sonuc tek eksenli.</summary>
    private async Task<RunbookOrchestrationResult> ExecuteWithFixtureAsync(
        ProbeRunRecord run, ProbeFixtureWorkspace? fixture, IProgress<ProbeStepEvent>? progress, CancellationToken ct)
    {
        var warnings = new ProbeRunWarningList();
        var target = _targets.Resolve(run.BaseUrl);
        // The health gate runs before the scenario is read, so an unhealthy target fails first.
        await _healthGate.EnsureHealthyAsync(run.ModelKey, target, ct);
        TScenario scenario;
        try { scenario = LoadScenario(fixture!); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // GPU idleness has not been checked yet here, so false is reported.
            return Blocked(run.ModelKey, ProbeBlockCodes.ScenarioUnreadNote(ex.Message), warnings, false);
        }

        using var http = LmStudioEndpoint.CreateClient(_httpClientFactory, target);
        var lifecycle = new LmStudioModelLifecycleAdapter(new LmStudioModelLifecycle(http));
        // Taken before unloading: true only when nothing was loaded when the run started.
        var gpuIdle = (await lifecycle.ListLoadedAsync(ct)).Count == 0;
        // Clears the GPU so the load below starts from a clean state.
        var unloaded = await TryUnloadAsync(lifecycle, warnings, ct);
        var diskConfig = LoadConfigProbe.Locate(run.ModelKey, null, null);
        var requested = RequestedContextLength(run);
        LmStudioLoadResult load;
        try { load = await lifecycle.LoadAsync(run.ModelKey, requested, ct: ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Blocked(run.ModelKey, ProbeBlockCodes.LoadFailedNote(ex.Message), warnings, gpuIdle);
        }
        // A null status is reported as an empty string.
        if (!load.Loaded)
            return Blocked(run.ModelKey, ProbeBlockCodes.LoadStatusNote(load.Status ?? ""), warnings, gpuIdle);
        InspectLoad(run, requested, diskConfig, load.EffectiveConfig, warnings);

        var outDir = _outputRoot.For(OutputTree);
        AxisRunResult axis;
        try
        {
            axis = await RunAxisAsync(new CliArmRun<TScenario>(run, scenario, outDir, run.Id, load.EffectiveConfig,
                progress, target, fixture), ct);
        }
        finally
        {
            // Runs in finally with CancellationToken.None, so the environment record and the
            // unload still happen when the arm throws or is cancelled. The record goes into the
            // run's own folder under the output tree.
            await WriteEnvironmentRecordAsync(http, run, Path.Combine(outDir, run.Id), diskConfig, load.EffectiveConfig,
                warnings, true, CancellationToken.None);
            unloaded += await TryUnloadAsync(lifecycle, warnings, CancellationToken.None);
        }
        // Completion warnings are added after cleanup, so they follow any unload warnings.
        foreach (var warning in CompletionWarnings) warnings.Add(warning);
        return new RunbookOrchestrationResult(run.ModelKey, [axis], load.InstanceId ?? "", load.EffectiveConfig,
            new LoadConfigSummary(diskConfig.State.ToString(), diskConfig.Summary, diskConfig.KCacheQuantization,
                diskConfig.VCacheQuantization, diskConfig.ContentHash, DiskSamplingSummary.From(diskConfig)),
            warnings.Texts.ToList(), gpuIdle, unloaded)
        { WarningNotes = warnings.Notes };
    }
}
