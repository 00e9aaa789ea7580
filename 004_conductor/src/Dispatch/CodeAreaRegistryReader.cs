using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Status;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// Reads a project's profiler code-area registry for a roster or doctor
/// call: bounded by the probe timeout, and NEVER throwing on an
/// unreachable or unreadable registry — that becomes a scoped note, exactly the
/// availability-not-correctness rule. Fresh results flow through
/// <see cref="CodeAreaRegistryCache"/> so a join is authoritative within its
/// lifetime — one snapshot shared by every consumer in the process.
/// </summary>
public sealed class CodeAreaRegistryReader(
    IIdentityClient identity, CodeAreaRegistryCache cache, StatusProbes probes, TimeProvider clock)
{
    /// <summary>The project's registry scope for a lane area read.</summary>
    public async Task<CodeAreaRegistryScopes> ReadAsync(string project, CancellationToken ct)
    {
        if (cache.Fresh(clock.GetUtcNow()) is { } reused)
        {
            return CodeAreaRegistryScopes.From(reused, project);
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(probes.Timeout);
        try
        {
            var fresh = await identity.ListProjectsAsync(timeout.Token);
            cache.Store(fresh, clock.GetUtcNow());
            return CodeAreaRegistryScopes.From(fresh, project);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new CodeAreaRegistryScopes(project, null,
                ConductorMessages.Text("worktree.area.registry.timeout",
                    ("seconds", probes.Timeout.TotalSeconds.ToString("0"))));
        }
        catch (Exception ex) when (ex is HttpRequestException or ConductorException
                                   || ExpectedFailures.IsExpected(ex))
        {
            return new CodeAreaRegistryScopes(project, null,
                ConductorMessages.Text("worktree.area.registry.unreadable",
                    ("error", SecretRedaction.Apply(ex.Message))));
        }
    }
}
