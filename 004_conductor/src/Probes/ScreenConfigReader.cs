using PriroTec.ProbeSuite.Orchestration.Screens;

namespace PriroTec.Conductor.Probes;

/// <summary>Screen-config resolution over the shared catalog load + the pure resolver. Threshold/blocked attribution is passed as null.</summary>
public sealed class ScreenConfigReader : IScreenConfigReader
{
    public ScreenConfigResolution Resolve(string modelKey) =>
        ScreenConfigResolver.Resolve(modelKey, ScreenConfigPins.Load());
}

/// <summary>Screen-run execution service over the probe library, the health gate and the local target resolver.</summary>
public sealed partial class ScreenRoutingExecutionService : IScreenExecutionService
{
    private readonly IHttpClientFactory httpClientFactory;
    private readonly ProbeOutputRoot outputRoot;
    private readonly CliHealthGate healthGate;
    private readonly ProbeLocalTargetResolver targets;

    internal const string OutputTree = "screen-out";

    public ScreenRoutingExecutionService(
        IHttpClientFactory httpClientFactory, ProbeOutputRoot outputRoot, CliHealthGate healthGate, ProbeLocalTargetResolver targets)
    {
        this.httpClientFactory = httpClientFactory;
        this.outputRoot = outputRoot;
        this.healthGate = healthGate;
        this.targets = targets;
    }

    /// <summary>The same catalog load the reader uses.</summary>
    private static ScreenConfigPinCatalog LoadPins() => ScreenConfigPins.Load();
}
