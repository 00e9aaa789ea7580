/*
 * Probes a token asynchronously and returns its sandbox state.
 */
namespace PriroTec.Conductor.Sandbox;

public interface ISandboxTokenProbe
{
    Task<SandboxTokenState> ProbeAsync(string token, CancellationToken cancellationToken);
}
