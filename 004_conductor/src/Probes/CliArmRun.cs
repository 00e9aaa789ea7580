using PriroTec.Conductor.Execution;
using PriroTec.ProbeSuite.Orchestration.Fixtures;

namespace PriroTec.Conductor.Probes;

/// <summary>One resolved CLI probe attempt handed to a <see cref="CliProbeExecutionBase{TScenario}"/>
/// subclass. The axis-specific seams the family does not fix live here: the per-run effective
/// configuration (E-CLI / E-LE differ in context length), the phase sink, and the local target whose
/// CLI base URL and observation-plane URL the axis needs.</summary>
public sealed record CliArmRun<TScenario>(
    ProbeRunRecord Run,
    TScenario Scenario,
    string OutDir,
    string RunId,
    IReadOnlyDictionary<string, string> EffectiveConfig,
    IProgress<PriroTec.ProbeSuite.Orchestration.ProbeStepEvent>? Progress,
    ProbeLocalTarget Target,
    ProbeFixtureWorkspace? Fixture = null);
