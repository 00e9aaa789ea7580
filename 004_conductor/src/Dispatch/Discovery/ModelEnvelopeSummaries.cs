/*
 * Builds one summary per configured model from the stored envelope profiles, keeping only profiles
 * whose arm is a turn capability. Profiles are grouped by model key, and each model's profiles
 * become capability entries whose usability comes from LocalTurnBudgetResolver.
 */
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Probes;

namespace PriroTec.Conductor.Dispatch.Discovery;

public sealed record ModelEnvelopeSummary(
    string Model,
    bool Measured,
    IReadOnlyList<ModelEnvelopeCapability> Capabilities);

public sealed record ModelEnvelopeCapability(
    string Capability,
    string Source,
    bool Usable,
    long? ContextLength,
    long? DeclaredContext,
    long? MaxOutput,
    string? EvidenceRef);

public static class ModelEnvelopeSummaries
{
    /// <summary>
    /// Profile arms are matched against this list ordinally, so case must match exactly.
    /// </summary>
    public static readonly IReadOnlyList<string> TurnCapabilities = ["code", "review"];

    public static IReadOnlyList<ModelEnvelopeSummary> Of(RunnerModelConfig config, IEnvelopeProfileStore store)
    {
        // Indexing this lookup with a model id that has no profiles yields an empty sequence
        // rather than throwing.
        var byModel = store.List().Where(p => TurnCapabilities.Contains(p.Arm, StringComparer.Ordinal))
            .ToLookup(p => p.ModelKey, StringComparer.Ordinal);
        var summaries = new List<ModelEnvelopeSummary>();
        summaries.AddRange(config.Models.Select(m =>
        {
            // Ordinal sorting puts "code" before "review".
            var capabilities = byModel[m.Id].OrderBy(p => p.Arm, StringComparer.Ordinal)
                .Select(p => new ModelEnvelopeCapability(
                    p.Arm,
                    p.Source,
                    LocalTurnBudgetResolver.UsableBasis(p) == null,
                    p.ContextLength,
                    p.DeclaredContext,
                    p.MaxOutput,
                    p.EvidenceRef))
                .ToList();
            // Measured is true if any capability is usable, so a model with no stored profiles
            // gets false.
            return new ModelEnvelopeSummary(m.Id, capabilities.Any(c => c.Usable), capabilities);
        }));
        return summaries.AsReadOnly();
    }
}
