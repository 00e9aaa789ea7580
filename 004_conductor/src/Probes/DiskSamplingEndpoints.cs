using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// <c>GET /api/probes/sampling?model=</c> — a read-only view of a model's on-disk baked sampling. The
/// single <c>model</c> query key is the same LM Studio key the plan's selected model chips carry, so the
/// default-sampling panel is a pure client-side function of the model selection with no lookup of its
/// own. Observation only — this endpoint writes nothing and resolves no sampling of its own.
/// </summary>
public static class DiskSamplingEndpoints
{
    public static IResult GetSampling(string? model, IDiskSamplingReader reader)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            throw ProbeErrors.ModelRequired().ToException();
        }

        var key = model.Trim();
        return Results.Ok(new DiskSamplingView(key, reader.Read(key)));
    }
}

/// <summary>The client-facing shape: the model key the lookup was made under, plus its baked sampling.</summary>
public sealed record DiskSamplingView(string ModelKey, DiskSamplingSummary Sampling);

/// <summary>The production <see cref="IDiskSamplingReader"/>. LM Studio's model directory — and the baked
/// sampling under it — is a host-level artifact shared by the fleet, not a per-target resource, so this
/// lookup takes no <see cref="ProbeLocalTarget"/> and resolves nothing: <c>LoadConfigProbe.Locate</c> roots at
/// the canonical model folder / hub snapshot store, exactly as the LM Studio axis stamps it.</summary>
public sealed class LmStudioDiskSamplingReader : IDiskSamplingReader
{
    public DiskSamplingSummary Read(string modelKey) =>
        DiskSamplingSummary.From(LoadConfigProbe.Locate(modelKey));
}
