/*
 * Carries the model, an optional base URL and an optional search limit for starting a sweep.
 */
namespace PriroTec.Conductor.Probes;

public sealed record CreateSweepBody(string Model, string? BaseUrl = null, long? SearchTop = null);
