/*
 * Maps the Harbor login and logout requests onto HarborLoginService and returns its result as 200
 * OK. Exceptions from the service propagate unchanged.
 */
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Status;

/// <summary>Harbor registry giris/cikis uclari (operator).</summary>
public static class HarborLoginEndpoints
{
    public static async Task<IResult> PostLogin(HarborLoginRequest request, HarborLoginService service,
        CancellationToken ct) => Results.Ok(await service.LoginAsync(request, ct));

    public static async Task<IResult> PostLogout(HarborLoginService service, CancellationToken ct) =>
        Results.Ok(await service.LogoutAsync(ct));
}
