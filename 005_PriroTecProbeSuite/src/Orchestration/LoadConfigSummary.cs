/*
 * Immutable record holding load state, summary, optional cache quantizations, hash and disk
 * sampling.
 */
namespace PriroTec.ProbeSuite.Orchestration;

public sealed record LoadConfigSummary(
    string State,
    string Summary,
    string? KCacheQuantization,
    string? VCacheQuantization,
    string? ContentHash,
    DiskSamplingSummary Sampling);
