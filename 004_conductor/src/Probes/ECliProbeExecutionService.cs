using System.Net.Http;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Orchestration.Cli;
using PriroTec.ProbeSuite.Orchestration.Fixtures;
using PriroTec.ProbeSuite.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// The E-CLI cell executor: the standalone claude-cli harness probing one resolved local model
/// through its native Anthropic Messages surface. Like <see cref="MteProbeExecutionService"/>, it
/// runs the <see cref="AxisRunnerBase"/> path — the suite calls straight onto the reusable cores, no
/// CLI handler in between, and one per-run output directory.
///
/// E-CLI asserts nothing about the run's <c>EffectiveConfig</c>: context length is not a standalone
/// pipeline control, so the adapter returns the resolved loaded context unchanged. What is measured
/// and reported per record is <see cref="ECliProbeResult.FinalObservedContextTokens"/>, not the
/// requested number.
/// </summary>
public sealed class ECliProbeExecutionService : CliProbeExecutionBase<CliTrapScenario>
{
    public const string AxisName = "yol";

    // Fixed scenario context length (spec) — surfaced as RequestedContextLength, never applied.
    private const long RequestedContext = 32768;

    public ECliProbeExecutionService(
        IHttpClientFactory httpClientFactory,
        ProbeOutputRoot outputRoot,
        CliHealthGate healthGate,
        ProbeLocalTargetResolver targets)
        : base(httpClientFactory, outputRoot, healthGate, targets)
    {
    }

    protected override string AxisId => AxisName;

    protected override string OutputTree => "cli-out";

    protected override CliTrapScenario LoadScenario(ProbeFixtureWorkspace fixture) =>
        CliTrapScenario.Load();

    /// <summary>E-CLI requests a fixed context length (32768), surfaced in the manifest. Standalone
    /// claude has no turn-time config serialisation, so the request is not applied.</summary>
    protected override long? RequestedContextLength(ProbeRunRecord run) => RequestedContext;

    protected override async Task<AxisRunResult> RunAxisAsync(CliArmRun<CliTrapScenario> arm, CancellationToken ct)
    {
        var run = arm.Run;
        var ecliOptions = new CliProbeOptions
        {
            OutDir = arm.OutDir,
            RunId = arm.RunId,
            Arm = "orchestrator",
            BaseUrl = arm.Target.CliBaseUrl,
            AuthToken = arm.Target.AuthToken,
            ObservationBaseUrl = arm.Target.ObservationUrl,
            Launcher = arm.Target.Launcher,           // the deployment's recorded path; null → repo-relative default
        };

        var repeats = arm.Scenario.Certification?.Repeats ?? 1;
        var runner = new ECliAxisRunner(new ClaudeLocalCliSuite(new ProcessRunner()));
        var axis = await runner.RunAsync(
            run.ModelKey, arm.Scenario, ecliOptions, repeats, run.Cases, arm.Progress, ct);
        return axis.ToAxisResult();
    }

    protected override IEnumerable<CodedText> CompletionWarnings => Completion;

    /// <summary>The E-CLI CP-withheld warning, as a coded reason (CLAUDE.md §3a). The
    /// <c>probe.run.warning.reasoning.unpinned</c> code is <b>byte-identical</b> to the generic LM
    /// Studio runner's CP-withheld code; only this token differs — the presentation maps each to its
    /// own reviewed English sentence.</summary>
    internal static IReadOnlyList<CodedText> Completion =>
    [
        CodedText.Of(
            "probe.run.warning.reasoning.unpinned",
            ConductorMessages.Text("probe.run.warning.reasoning.unpinned",
                ("arm", "E-CLI")),
            ("arm", "E-CLI")),
    ];
}
