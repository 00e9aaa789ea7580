/*
 * The read side of phase areas: it resolves an area by project, app, module and scope or per phase
 * request, reads app keys, classifies an app, and finds a recorded phase choice, which may be
 * null.
 */
using PriroTec.Conductor.Dispatch.Builds;

namespace PriroTec.Conductor.Dispatch;

/// <summary>Faz alanini okuyan taraf (PhaseAreaService).</summary>
public interface IPhaseAreaReader
{
    Task<PhaseAreaResolution> ResolveAsync(string project, string app, string module, string? scope, CancellationToken ct);

    Task<PhaseAreaDecision> ResolveForPhaseAsync(PhaseAreaRequest request, CancellationToken ct);

    Task<ProjectAppKeys> ReadAppKeysAsync(string project, CancellationToken ct);

    Task<PhaseAreaResolution> ClassifyAppAsync(string project, string app, string? module, CancellationToken ct);

    PhaseAreaChoice? FindChoice(string project, int taskNumber, int phaseNumber);
}
