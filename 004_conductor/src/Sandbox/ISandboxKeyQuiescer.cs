/*
 * Quiesces a sandbox key asynchronously and returns strings; it also opens or closes admission for
 * that key.
 */
using PriroTec.Conductor.Dispatch.Pat;

namespace PriroTec.Conductor.Sandbox;

public interface ISandboxKeyQuiescer
{
    Task<IReadOnlyList<string>> QuiesceKeyAsync(string keyId, CancellationToken cancellationToken);

    void ReopenAdmission(string keyId);

    void CloseAdmission(string keyId);
}
