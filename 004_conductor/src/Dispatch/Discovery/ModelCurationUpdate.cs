/*
 * Positional record holding a model id, enabled flag and order, with both envelope settings
 * defaulting to null.
 */
namespace PriroTec.Conductor.Dispatch.Discovery;

public sealed record ModelCurationUpdate(
    string Id,
    bool Enabled,
    int Order,
    bool? UseMeasuredEnvelope = null,
    string? EnvelopeId = null);
