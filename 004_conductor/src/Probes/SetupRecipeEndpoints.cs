/*
 * Returns the stored setup recipe for one model, with a verification that compares it against the
 * run it cites, the currently resolved config and a hardware signature captured now. Every outcome
 * is a 200 response whose status string tells apart an unreadable catalog, a missing recipe and a
 * found one.
 */
using System.Threading;
using System.Threading.Tasks;
using PriroTec.ProbeSuite.Orchestration.Screens;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Probes;

public static class SetupRecipeEndpoints
{
    /// <summary>Everything stored, with the current context, the current hardware, and the
    /// measured ceiling the recipe cites.</summary>
    public static async Task<IResult> GetRecipe(
        string model,
        IProbeRunStore store,
        IScreenConfigReader configReader,
        GpuHeadroomReader gpuHeadroom,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            throw ProbeErrors.ModelRequired().ToException();
        }

        var modelKey = model.Trim();
        var (catalog, catalogDiagnostic) = ProbeDiskReads.LoadRecipeCatalog();
        if (catalog is null)
        {
            // The catalog could not be loaded, so the disk read's diagnostic text, code and
            // parameters are passed through.
            return Results.Ok(new RecipeView(
                modelKey, "OKUNAMADI", null, null,
                catalogDiagnostic?.Text, catalogDiagnostic?.Code, catalogDiagnostic?.Params));
        }

        var recipe = catalog.For(modelKey);
        if (recipe is null)
        {
            return Results.Ok(new RecipeView(modelKey, "RECETE_YOK", null, null));
        }

        var runId = recipe.Evidence?.RunId;
        MeasuredCeiling? cited = null;
        // A missing or empty evidence run id, or one with no stored run, leaves cited null for
        // verification.
        if (runId is not null && runId.Length > 0 && store.Get(runId) is { } citedRun)
        {
            cited = MeasuredCeilingReader.FromRun(citedRun);
        }

        var current = configReader.Resolve(modelKey).Snapshot;
        var hardware = await HardwareSignature.CaptureAsync(gpuHeadroom, ct);
        var verification = SetupRecipeVerification.Verify(recipe, cited, current, hardware);
        return Results.Ok(new RecipeView(
            modelKey, "RECETE_VAR", recipe, verification));
    }
}
