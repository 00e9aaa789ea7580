/*
 * Turns a model tier string into an AgentBackend holding the given model name and an environment
 * map. Both known tiers currently return the same shape, a fresh empty environment, while any
 * other value, including null, is rejected with a coded error that carries the offending tier.
 */
using System.Collections.Generic;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch;

/// <summary>Cozulmus arka uc: model + sunucu ortam degiskenleri.</summary>
public sealed record AgentBackend(string Model, IReadOnlyDictionary<string, string> Environment);

/// <summary>model_tier -> cozulmus arka uc (frontier|local).
/// Bilinmeyen tier reddedilir.</summary>
public sealed class BackendResolver
{
    public const string Frontier = "frontier";
    public const string Local = "local";

    public AgentBackend Resolve(string modelTier, string model)
    {
        // Matching is exact and case-sensitive, so "Frontier" or " local" falls through to the
        // rejection below.
        switch (modelTier)
        {
            case Frontier:
                return new AgentBackend(model, new Dictionary<string, string>());
            case Local:
                return new AgentBackend(model, new Dictionary<string, string>());
            default:
                throw ConductorException.Rejected(
                    "model.tier.unknown",
                    $"bilinmeyen model_tier: '{modelTier}' (frontier|local).",
                    null,
                    ErrorParams.Of(("modelTier", modelTier)));
        }
    }
}
