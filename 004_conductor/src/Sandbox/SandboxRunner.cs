/*
 * Contract for running a sandbox spec asynchronously with cancellation, and for cleaning up after
 * a spec; cleanup takes no cancellation token.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Sandbox;

public interface ISandboxRunner
{
    Task<SandboxRun> RunAsync(SandboxRunSpec spec, CancellationToken cancellationToken);

    Task<SandboxCleanup> CleanupAsync(SandboxRunSpec spec);
}
