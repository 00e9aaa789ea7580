/*
 * Runs one screening probe chosen by the run's kind: Ceiling and Effort get the model lifecycle, a
 * GPU headroom reader and the HTTP client, while Driveability gets a process runner and the
 * target's CLI launcher, base URL and token. The target and HTTP client are set up once and shared
 * by the chosen screen. A kind with no branch returns a blocked outcome instead of throwing.
 */
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Orchestration.Screens;
using PriroTec.ProbeSuite.Process;

namespace PriroTec.Conductor.Probes;

public sealed partial class ScreenRoutingExecutionService
{
    /// <summary>Kosunun turune gore screen'i secer; CLI yalniz driveability'de baslatilir ve saglik kapisindan gecer.</summary>
    public async Task<ScreenRunOutcome> ExecuteAsync(
        ProbeRunRecord run, IProgress<ProbeStepEvent>? progress = null, CancellationToken ct = default)
    {
        var launchesCli = run.Kind == ProbeRunKinds.Driveability;
        // The flag tells the resolver whether CLI launch details are needed for this target.
        var target = targets.Resolve(run.BaseUrl, launchesCli);
        // Only the CLI-launching kind passes the health gate first.
        if (launchesCli) await healthGate.EnsureHealthyAsync(run.ModelKey, target, ct);
        using var http = LmStudioEndpoint.CreateClient(httpClientFactory, target);
        var lifecycle = new LmStudioModelLifecycleAdapter(new LmStudioModelLifecycle(http));
        var gpu = new GpuHeadroomReader(new ProcessRunner());
        var outDir = outputRoot.For(OutputTree);
        // Effort falls back to EffortScreen.DefaultRepeats when the run sets no repeat count, and
        // turns a seconds value such as 90 into a 90-second request timeout, else uses
        // DefaultRequestTimeout. Ceiling and Effort both read the config pins fresh each time.
        return run.Kind switch
        {
            ProbeRunKinds.Ceiling => await new CeilingScreen(lifecycle, gpu, http).RunAsync(
                new CeilingScreenOptions(run.ModelKey, run.Id, outDir) { ConfigPins = LoadPins(), SearchTop = run.SearchTop },
                progress, ct),
            ProbeRunKinds.Effort => await new EffortScreen(lifecycle, gpu, http).RunAsync(
                new EffortScreenOptions(run.ModelKey, run.Id, outDir, ExecutionProfileVocabulary.Efforts)
                {
                    ConfigPins = LoadPins(),
                    Repeats = run.Repeats ?? EffortScreen.DefaultRepeats,
                    RequestTimeout = run.RequestTimeoutSeconds is { } s ? TimeSpan.FromSeconds(s) : EffortScreen.DefaultRequestTimeout,
                }, progress, ct),
            ProbeRunKinds.Driveability => await new DriveabilityScreen(lifecycle, new ProcessRunner()).RunAsync(
                new DriveabilityScreenOptions(run.ModelKey, run.Id, outDir)
                {
                    Launcher = target.Launcher, BaseUrl = target.CliBaseUrl, AuthToken = target.AuthToken,
                }, progress, ct),
            _ => ScreenRunOutcome.Blocked(run.ModelKey, run.Kind, ProbeBlockCodes.ScreenUnwiredNote(run.Kind)),
        };
    }
}
