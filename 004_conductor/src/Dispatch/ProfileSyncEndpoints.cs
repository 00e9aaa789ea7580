/*
 * HTTP handler that runs a profile sync update and returns the result as 200 OK.
 */
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Dispatch;

public static class ProfileSyncEndpoints
{
    public static async Task<IResult> PostUpdate(ProfileSyncUpdater updater, CancellationToken ct)
    {
        var result = await updater.UpdateAsync("guncelle", ct);
        // A failed update is thrown, not turned into a response here.
        if (!result.Succeeded) throw result.ToException();
        return Results.Ok(result);
    }
}
