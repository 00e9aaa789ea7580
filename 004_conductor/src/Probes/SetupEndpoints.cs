/*
 * Serves one model's resolved screen setup. The trimmed model key is resolved against the loaded
 * pins, and the snapshot's load settings are grouped into a SetupLoadView. The result is returned
 * as a SetupView together with an origin code.
 */
using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration.Screens;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Probes;

public static class SetupEndpoints
{
    /// <summary>The one resolved setup for one model.</summary>
    public static IResult GetSetup(string model)
    {
        // A null, empty or whitespace-only model raises the model-required error instead of
        // returning a result.
        if (string.IsNullOrWhiteSpace(model))
        {
            throw ProbeErrors.ModelRequired().ToException();
        }

        // Trimming makes " name " and "name" resolve to the same key.
        var key = model.Trim();
        var resolution = ScreenConfigResolver.Resolve(key, ScreenConfigPins.Load(null), null, null);
        var snapshot = resolution.Snapshot;
        var load = new SetupLoadView(
            snapshot.ContextLength,
            snapshot.KCacheQuantization,
            snapshot.VCacheQuantization,
            snapshot.OffloadRatio,
            snapshot.Seed,
            snapshot.ParallelSessions,
            snapshot.EvalBatchSize);
        // OriginCode maps CatalogPin and CatalogUnreadable to their own codes and every other
        // origin to AutoResolved.
        return Results.Ok(new SetupView(
            key,
            snapshot.State.ToString(),
            snapshot.Summary,
            snapshot.Source,
            resolution.OriginText,
            resolution.PinReason,
            snapshot.ContentHash,
            load,
            snapshot.Prediction,
            snapshot.Warnings,
            OriginCode(resolution.Origin)));
    }

    /// <summary>The code for how a setup was decided, degradations included.</summary>
    public static string OriginCode(ScreenConfigOrigin origin) => origin switch
    {
        ScreenConfigOrigin.CatalogPin => SetupOriginCodes.CatalogPin,
        ScreenConfigOrigin.CatalogUnreadable => SetupOriginCodes.CatalogUnreadable,
        _ => SetupOriginCodes.AutoResolved,
    };
}
