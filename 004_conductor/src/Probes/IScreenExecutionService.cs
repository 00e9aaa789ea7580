/*
 * Contract for executing a screen for a probe run record, with optional progress reporting and
 * cancellation, returning a screen run outcome.
 */
using PriroTec.AgentCli;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Orchestration.Screens;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Probes;

public interface IScreenExecutionService
{
    Task<ScreenRunOutcome> ExecuteAsync(
        ProbeRunRecord run,
        IProgress<ProbeStepEvent>? progress = null,
        CancellationToken ct = default);
}
