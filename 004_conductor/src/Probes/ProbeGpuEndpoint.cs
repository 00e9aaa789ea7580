/*
 * Returns the GPU lock's state as HTTP 200 by taking one snapshot and copying its busy flag,
 * waiting value and optional holder details into a GpuStatusView.
 */
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Read-only GPU resource visibility.
/// </summary>
public static class ProbeGpuEndpoint
{
    public static IResult GetStatus(GpuResourceLock gpuLock)
    {
        var snapshot = gpuLock.Snapshot();
        // When the snapshot has no holder, every holder field is null.
        return Results.Ok(new GpuStatusView(
            snapshot.Busy,
            snapshot.Holder?.Kind,
            snapshot.Holder?.Id,
            snapshot.Holder?.Detail,
            snapshot.Holder?.AcquiredAt,
            snapshot.Waiting,
            snapshot.Holder?.Model,
            snapshot.Holder?.Subject));
    }
}
