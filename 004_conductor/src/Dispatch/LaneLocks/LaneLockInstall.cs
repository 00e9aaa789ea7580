namespace PriroTec.Conductor.Dispatch.LaneLocks;

/// <summary>
/// The project's post‑generate install verdict: whether the install ran, whether it was green,
/// the marker hash, and the duration and failure when known.
/// </summary>
public sealed record LaneLockInstall(string Action,
                     bool Ran,
                     bool Green,
                     string MarkerHash,
                     long? DurationMs = null,
                     string? Failure = null);
