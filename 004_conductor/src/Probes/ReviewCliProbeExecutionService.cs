/*
 * Review-CLI specialization of the CLI probe execution base, typed by a pair of a review scenario
 * and its cases. It opens the review fixture and loads the scenario together with its cases file.
 * It warns when the backend context deviates from disk or is no larger than the declared context.
 * It runs the review axis through a new runner on each call.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Orchestration.Fixtures;
using PriroTec.ProbeSuite.Orchestration.Review;
using PriroTec.ProbeSuite.Process;

namespace PriroTec.Conductor.Probes;

public sealed class ReviewCliProbeExecutionService : CliProbeExecutionBase<(ReviewCliScenario Scenario, ReviewCaseScenario Cases)>
{
    private ProbeRunFixtures _fixtures;
    public const string AxisName = "kabiliyet/review";
    public const string CasesFileName = "cases.json";
    /// <summary>
    /// Resolves to the scenario file name without its .json extension.
    /// </summary>
    public static readonly string FixtureScenarioId = Path.GetFileNameWithoutExtension("d-review-cli.json");
    public ReviewCliProbeExecutionService(IHttpClientFactory httpClientFactory, ProbeOutputRoot outputRoot, CliHealthGate healthGate, ProbeLocalTargetResolver targets, ProbeRunFixtures fixtures) : base(httpClientFactory, outputRoot, healthGate, targets) => _fixtures = fixtures;
    protected override string AxisId => AxisName;
    protected override string OutputTree => "dreview-cli-out";
    protected override ProbeFixtureWorkspace OpenFixture(ProbeRunRecord run) => _fixtures.Open(FixtureScenarioId, run.FixtureVersionId, run.Id);
    protected override (ReviewCliScenario Scenario, ReviewCaseScenario Cases) LoadScenario(ProbeFixtureWorkspace fixture)
    {
        var scenarioPath = fixture.ScenarioPath;
        // The scenario is loaded once only to read its case diff directory, whose forward slashes
        // become the platform separator: on Windows "a/b" turns into "a\b", and the cases file
        // path is then built under CriteriaRoot.
        var caseDiffDirectory = ReviewCliScenario.Load(scenarioPath).CaseDiffDir.Replace('/', Path.DirectorySeparatorChar);
        return ReviewCliScenario.LoadWithCases(scenarioPath, Path.Combine(fixture.CriteriaRoot, caseDiffDirectory, CasesFileName));
    }

    protected override long? RequestedContextLength(ProbeRunRecord run) => run.ContextLength;

    protected override void InspectLoad(ProbeRunRecord run, long? requested, LoadConfigSnapshot diskConfig, IReadOnlyDictionary<string, string> effectiveConfig, ProbeRunWarningList warnings)
    {
        // The disk deviation is checked only when the disk config states a context length.
        if (diskConfig.ContextLength is { } disk)
        {
            if (EffectiveConfigValidation.DiskContextLengthDeviation(effectiveConfig, disk) is { } deviation)
            {
                warnings.Texts.Add(deviation);
            }
        }
        if (DeclaredContextWarning(run.DeclaredContextTokens, BackendContext(effectiveConfig)) is { } warning)
        {
            warnings.Add(warning);
        }
    }

    internal static CodedText? DeclaredContextWarning(long? declaredTokens, long? backendTokens)
    {
        // Gives no warning when either side is unknown or the declared context is strictly
        // smaller: declared 32768 with backend 32768 warns, while declared 8192 with backend 32768
        // does not.
        if (declaredTokens is null || backendTokens is null || declaredTokens.Value < backendTokens.Value)
        {
            return null;
        }
        return CodedText.Of("probe.run.warning.declared.context", ConductorMessages.Text("probe.run.warning.declared.context", ("declared", declaredTokens.Value), ("backend", backendTokens.Value)), [("declared", declaredTokens.Value), ("backend", backendTokens.Value)]);
    }

    protected override async Task<AxisRunResult> RunAxisAsync(CliArmRun<(ReviewCliScenario Scenario, ReviewCaseScenario Cases)> arm, CancellationToken ct)
    {
        var run = arm.Run;
        var fixture = arm.Fixture;
        // Arm is fixed to "orchestrator"; the backend context comes from the effective config,
        // while the declared context and the output cap come from the run.
        var options = new ReviewCliProbeOptions()
        {
            OutDir = arm.OutDir,
            RunId = arm.RunId,
            RepoRoot = fixture.RepoRoot,
            CaseDiffRoot = fixture.CriteriaRoot,
            Fixture = fixture.Baseline,
            Arm = "orchestrator",
            BaseUrl = arm.Target.CliBaseUrl,
            AuthToken = arm.Target.AuthToken,
            ObservationBaseUrl = arm.Target.ObservationUrl,
            Launcher = arm.Target.Launcher,
            Note = "conductor REST kosumu (run " + run.Id + ")",
            BackendContextTokens = BackendContext(arm.EffectiveConfig),
            DeclaredContextTokens = run.DeclaredContextTokens,
            MaxOutputTokens = run.MaxOutputTokens
        };
        // A new runner and a new process runner are built for every axis run.
        var runner = new ReviewCliAxisRunner(new ClaudeLocalReviewSuite(new ProcessRunner()));
        // run.Cases and the progress sink are passed alongside the options, and the result is
        // converted to the base's axis result.
        var result = await runner.RunAsync(run.ModelKey, arm.Scenario.Scenario, arm.Scenario.Cases, options, run.Cases, arm.Progress, ct);
        return result.ToAxisResult();
    }

    protected override IEnumerable<CodedText> CompletionWarnings => Completion;

    /// <summary>
    /// Expression-bodied, so each read builds a new one-item list.
    /// </summary>
    internal static IReadOnlyList<CodedText> Completion =>
    [
        CodedText.Of("probe.run.warning.reasoning.unpinned.review", ConductorMessages.Text("probe.run.warning.reasoning.unpinned#review"))
    ];
    /// <summary>
    /// Reads the "context_length" entry: a missing key or a non-numeric value such as "auto" gives
    /// null, and "32768" gives 32768.
    /// </summary>
    private static long? BackendContext(IReadOnlyDictionary<string, string> effectiveConfig) => effectiveConfig.TryGetValue("context_length", out var value) && long.TryParse(value, out var parsed) ? parsed : null;
}
