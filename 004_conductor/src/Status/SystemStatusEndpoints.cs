/*
 * Maps HTTP requests onto the status monitor, the scope-edit service and the split-wizard service.
 * Each handler awaits a single service call and wraps its result in a 200 response, so any
 * exception a service throws reaches the pipeline unchanged.
 */
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Status;

/// <summary>Sistem durumu panosu, scope duzenlemesi ve kod haritasi sihirbazi uclari.</summary>
public static class SystemStatusEndpoints
{
    /// <summary>
    /// Trigger label for on-demand measurements, kept distinct from the startup trigger.
    /// </summary>
    public const string Trigger = "foreground";

    /// <summary>
    /// May join a measurement that is already running rather than start a new one, so the returned
    /// snapshot can carry another caller's trigger.
    /// </summary>
    public static async Task<IResult> GetStatus(SystemStatusMonitor monitor, CancellationToken ct) =>
        Results.Ok(await monitor.MeasureAsync(Trigger, ct));

    public static async Task<IResult> PostScopeEditPreview(ScopeEditRequest request, ScopeApplyService service,
        CancellationToken ct) => Results.Ok(await service.PreviewAsync(request, ct));

    public static async Task<IResult> PostScopeEditApply(ScopeEditRequest request, ScopeApplyService service,
        CancellationToken ct) => Results.Ok(await service.ApplyAsync(request, ct));

    /// <summary>
    /// Read-only measurement of one project, with the project taken from the route.
    /// </summary>
    public static async Task<IResult> GetScopeProjectWizard(string project, ScopeSplitWizardService service,
        CancellationToken ct) => Results.Ok(await service.MeasureProjectAsync(project, ct));

    /// <summary>
    /// Preview and apply accept the same request shape, so a previewed request can be sent on to
    /// apply unchanged.
    /// </summary>
    public static async Task<IResult> PostScopeProjectWizardPreview(ScopeProjectWizardRequest request,
        ScopeSplitWizardService service, CancellationToken ct) => Results.Ok(await service.PreviewProjectAsync(request, ct));

    public static async Task<IResult> PostScopeProjectWizardApply(ScopeProjectWizardRequest request,
        ScopeSplitWizardService service, CancellationToken ct) => Results.Ok(await service.ApplyProjectAsync(request, ct));

    public static async Task<IResult> GetScopeAppWizard(string project, string app, ScopeSplitWizardService service,
        CancellationToken ct) => Results.Ok(await service.MeasureAppAsync(project, app, ct));

    public static async Task<IResult> PostScopeAppWizardPreview(ScopeAppWizardRequest request,
        ScopeSplitWizardService service, CancellationToken ct) => Results.Ok(await service.PreviewAppAsync(request, ct));

    public static async Task<IResult> PostScopeAppWizardApply(ScopeAppWizardRequest request,
        ScopeSplitWizardService service, CancellationToken ct) => Results.Ok(await service.ApplyAppAsync(request, ct));
}
