using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Probes;
using PriroTec.Conductor.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Dispatch.Discovery;

/// <summary>
/// /models/* discovery + configuration + effective-available endpoints. Results are view DTOs;
/// an empty runner is rejected via the shared RunnerSelector mapping; a known runner whose
/// source cannot be read and whose outcome cannot be merged -> models.discover.unmeasured.
/// </summary>
public static class ModelDiscoveryEndpoints
{
    public const string EnvelopeLocalOnlyCode = "models.config.envelope.local.only";

    public static IResult GetRunners(RunnerSelector selector, LocalModelSettings local)
        => Results.Ok(new { runners = selector.Describe(local.CatalogEnabled()) });

    public static async Task<IResult> GetModels(string runner, ModelDiscoveryService discovery, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(runner))
            throw RunnerSelector.Required(discovery.Runners);
        var outcome = await discovery.DiscoverAsync(runner, ct);
        return Results.Ok(new
        {
            runner,
            count = outcome.Models.Count,
            models = outcome.Models,
            measured = outcome.IsMeasured,
            status = outcome.Status,
            reason = outcome.Reason,
            reasonCode = outcome.ReasonCode,
            reasonParams = outcome.ReasonParams
        });
    }

    public static IResult GetConfig(string runner, ModelDiscoveryService discovery, IModelConfigStore store, IEnvelopeProfileStore envelopes)
    {
        if (string.IsNullOrWhiteSpace(runner)) throw RunnerSelector.Required(discovery.Runners);
        return Results.Ok(ConfigView(runner, store.Get(runner), envelopes));
    }

    public static IResult PutConfig(string runner,
        List<ModelCurationUpdate> updates, ModelDiscoveryService discovery, IModelConfigStore store,
        IEnvelopeProfileStore envelopes)
    {
        if (string.IsNullOrWhiteSpace(runner)) throw RunnerSelector.Required(discovery.Runners);
        // An envelope applies to a local/appliance runner only -- model ids outside its
        // registry/discovery mean nothing elsewhere. Reject with a stable code.
        if (!IsLocal(runner)
            && updates.FirstOrDefault(u => u.EnvelopeId is not null) is { } offending)
        {
            throw ConductorException.Rejected(EnvelopeLocalOnlyCode,
                ConductorMessages.Text(EnvelopeLocalOnlyCode, ("runner", runner), ("model", offending.Id), ("local", "local")),
                null,
                ErrorParams.Of(("runner", runner), ("model", offending.Id)));
        }
        return Results.Ok(ConfigView(runner, store.UpdateCuration(runner, updates), envelopes));
    }

    private static bool IsLocal(string runner) => string.Equals(runner, "local", StringComparison.Ordinal);

    private static ModelConfigView ConfigView(string runner, RunnerModelConfig config, IEnvelopeProfileStore envelopes)
        => new(runner, config, IsLocal(runner) ? ModelEnvelopeSummaries.Of(config, envelopes) : null);

    public static async Task<IResult> PostDiscover(string runner,
        ModelDiscoveryService discovery, IModelConfigStore store, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(runner))
            throw RunnerSelector.Required(discovery.Runners);
        var outcome = await discovery.DiscoverAsync(runner, ct);
        var result = store.MergeDiscovered(runner, outcome, discovery.IsSourceAuthoritative(runner));
        // An unmeasured but additive outcome is merged, not failed. Only a non-measured,
        // non-additive outcome is rejected.
        if (!outcome.IsMeasured && !outcome.IsAdditive)
            throw new ConductorException("models.discover.unmeasured", ConductorErrorKind.Upstream,
                outcome.Reason ?? "kesif kaynagi okunamadi")
            {
                Extensions = ErrorParams.Of(("discoveryStatus", outcome.Status), ("runner", runner), ("reason", outcome.Reason))
            };
        // Catalog view: reasonCode/reasonParams let the GUI localize the summary from
        // its catalogs (the English Reason stays the compatibility fallback).
        return Results.Ok(new DiscoverResponse(runner, result, store.Get(runner),
            outcome.IsMeasured, outcome.Status, outcome.Reason, outcome.ReasonCode, outcome.ReasonParams));
    }
}

/// <summary>
/// A runner's full config (entries + discovery markers) plus its read-only
/// envelope summaries. Envelopes are non-null ONLY for the local runner.
/// </summary>
public sealed record ModelConfigView(
    string Runner, RunnerModelConfig Config,
    IReadOnlyList<ModelEnvelopeSummary>? Envelopes);

/// <summary>The POST .../discover response: merged result + the (catalog-view) updated config.</summary>
public sealed record DiscoverResponse(
    string Runner, DiscoveryResult Result, RunnerModelConfig Config,
    bool Measured, string? Status, string? Reason,
    string? ReasonCode = null, IReadOnlyDictionary<string, object?>? ReasonParams = null);
