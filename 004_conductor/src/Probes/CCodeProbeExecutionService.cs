/*
 * Runs the code-task axis for the C-CLI arm. The shared base opens a persisted fixture version for
 * the run and loads its scenario. It then calls RunAxisAsync, which builds CodeProbeOptions from
 * the run, fixture and target and hands them to CodeAxisRunner together with a local code suite
 * and a ground-truth gate that share one ProcessRunner. Context length, declared context and
 * output limits fall back to fixed defaults when the run leaves them unset, and two fixed
 * completion warnings are exposed to the base.
 */
using System.Net.Http;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Orchestration.Code;
using PriroTec.ProbeSuite.Orchestration.Fixtures;
using PriroTec.ProbeSuite.Process;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// C - CLI kod: kabiliyet/kod CodeAxisRunner -> AxisRunResult, run against a persisted code-task fixture.
/// </summary>
public sealed class CCodeProbeExecutionService : CliProbeExecutionBase<CodeTaskScenario>
{
    /// <summary>
    /// Scenario id under which the persisted code-task fixture versions are opened.
    /// </summary>
    public static readonly string FixtureScenarioId = Path.GetFileNameWithoutExtension("c-code-tasks.json");

    /// <summary>
    /// Fixture store, used only by OpenFixture; the workspace it returns is released by the base
    /// after the run.
    /// </summary>
    private ProbeRunFixtures _fixtures;
    public const string AxisName = "kabiliyet/kod";
    /// <summary>
    /// Load-time context used when the run gives none, see RequestedContextLength; it is kept apart
    /// from the smaller declared-context default below.
    /// </summary>
    private const long DefaultContextLength = 65536L;

    public CCodeProbeExecutionService(
        IHttpClientFactory httpClientFactory,
        ProbeOutputRoot outputRoot,
        CliHealthGate healthGate,
        ProbeLocalTargetResolver targets,
        ProbeRunFixtures fixtures)
        : base(httpClientFactory, outputRoot, healthGate, targets)
        => _fixtures = fixtures;

    protected override string AxisId => AxisName;

    protected override string OutputTree => "ccode-out";

    /// <summary>
    /// The null-forgiving operator adds no check, so a run reaching this arm is expected to carry a
    /// fixture version id; the run id is passed along with it.
    /// </summary>
    protected override ProbeFixtureWorkspace? OpenFixture(ProbeRunRecord run)
        => _fixtures.Open(FixtureScenarioId, run.FixtureVersionId!, run.Id);

    protected override CodeTaskScenario LoadScenario(ProbeFixtureWorkspace fixture)
        => CodeTaskScenario.Load(fixture.ScenarioPath);

    /// <summary>
    /// The run's own context length, or 65536 when the run does not set one.
    /// </summary>
    protected override long? RequestedContextLength(ProbeRunRecord run)
        => run.ContextLength ?? DefaultContextLength;

    protected override async Task<AxisRunResult> RunAxisAsync(
        CliArmRun<CodeTaskScenario> arm, CancellationToken ct)
    {
        var run = arm.Run;
        var fixture = arm.Fixture;
        // One process runner is shared by the suite and the ground-truth gate built below.
        var exec = new ProcessRunner();
        var options = new CodeProbeOptions
        {
            OutDir = arm.OutDir,
            RunId = arm.RunId,
            RepoRoot = fixture.RepoRoot,
            Fixture = fixture.Baseline,
            ScenarioDir = Path.Combine(Path.Combine(
                fixture.CriteriaRoot, "client/conductor/probe-suite/Scenarios".Replace('/', Path.DirectorySeparatorChar))),
            DotnetPath = ProbeDotnetPath.Resolve(),
            Arm = "orchestrator",
            BaseUrl = arm.Target.CliBaseUrl,
            AuthToken = arm.Target.AuthToken,
            Launcher = arm.Target.Launcher,
            DeclaredContextTokens = run.DeclaredContextTokens ?? DefaultDeclaredContext,
            MaxOutputTokens = run.MaxOutputTokens ?? DefaultMaxOutput
        };
        var suite = new ClaudeLocalCodeSuite(exec);
        var gate = new CodeGroundTruthRunner(exec, new CodeProbeChangeGate());
        // run.Cases is passed as the task filter; the scenario is taken from the arm without a
        // null check, so it must already be loaded before this call.
        var axis = await new CodeAxisRunner(suite, gate).RunAsync(
            run.ModelKey, arm.Scenario!, options,
            taskIds: run.Cases, progress: arm.Progress, ct: ct);
        return axis.ToAxisResult();
    }

    protected override IEnumerable<Errors.CodedText> CompletionWarnings
        => Completion;

    private const long DefaultMaxOutput = 12000L;
    private const long DefaultDeclaredContext = 56000L;

    /// <summary>
    /// The list is built anew on each access. Each entry formats its message with the arm name
    /// C-CLI and also keeps that value as a named argument next to the code.
    /// </summary>
    internal static IReadOnlyList<Errors.CodedText> Completion =>
    [
        Errors.CodedText.Of("probe.run.warning.reasoning.unpinned",
            Messages.ConductorMessages.Text("probe.run.warning.reasoning.unpinned", ("arm", "C-CLI")),
            ("arm", "C-CLI")),
        Errors.CodedText.Of("probe.run.warning.single.set",
            Messages.ConductorMessages.Text("probe.run.warning.single.set", ("arm", "C-CLI")),
            ("arm", "C-CLI"))
    ];
}
