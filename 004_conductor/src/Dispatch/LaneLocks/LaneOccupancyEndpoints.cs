using PriroTec.Conductor.Dispatch.Turns;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Dispatch.LaneLocks;

/// <summary>GET /lanes/occupancy?filter=&amp;project= : seritlerin su anki doluluk raporu, yan etkisiz okuma.</summary>
public static class LaneOccupancyEndpoints
{
    public static async Task<IResult> Get(string? filter, string? project, LaneOccupancyReader reader, CancellationToken ct)
        => Results.Ok(await reader.ReadAsync(filter, project, ct));
}
