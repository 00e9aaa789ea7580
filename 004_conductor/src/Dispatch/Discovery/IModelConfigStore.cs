/*
 * Per-runner model configuration: read it, apply curation updates, or merge a discovery outcome,
 * optionally pruning models it lacks.
 */
namespace PriroTec.Conductor.Dispatch.Discovery;

/// <summary>Runner basina kurasyonlu model ayari.</summary>
public interface IModelConfigStore
{
    RunnerModelConfig Get(string runner);

    RunnerModelConfig UpdateCuration(string runner, IReadOnlyList<ModelCurationUpdate> updates);

    DiscoveryResult MergeDiscovered(string runner, DiscoveryOutcome discovered, bool pruneMissing = false);
}
