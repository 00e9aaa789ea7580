/*
 * Contract for executing a probe run record with optional progress reporting. It also defines
 * probe plan types and run statuses. ProbeTargetCodes holds an error code for an unset local
 * target and the name of the setting that holds the lane address.
 */
using PriroTec.AgentCli;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Scenarios;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Probes;

public interface IProbeExecutionService
{
    Task<RunbookOrchestrationResult> ExecuteAsync(
        ProbeRunRecord run,
        IProgress<ProbeStepEvent>? progress = null,
        CancellationToken ct = default);
}

public enum ProbePlanType
{
    NewCandidate,
    EnvVerify,
    CustomAxes,
    Screen
}

public enum ProbeRunStatus
{
    Queued,
    Running,
    Completed,
    Failed,
    Cancelled,
    Abandoned
}

public static class ProbeTargetCodes
{
    public const string Unset = "probe.local.target.unset";
    public const string LaneAddressSetting = "Conductor:McpBaseUrl";
}
