namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// The structured answer for one model's sweep — the on-disk "ceiling detail".
/// Carrying this in the state makes the detail available on every urgency path:
/// Done, Cancelling, TimedOut.
/// </summary>
public sealed record CeilingResult(
    /// <summary>The highest analyzed context length meeting the tps floor and KV headroom; null when no window observed.</summary>
    long? Ceiling,
    /// <summary>Median analyzed tps of the chain's collapse run; null until the chain reproduced the collapse.</summary>
    double? CeilingTps,
    /// <summary>The reference (NoPin) tps the collapse ratio is judged against; null for pinned goals.</summary>
    double? ReferenceTps,
    /// <summary>CeilingTps divided by ReferenceTps; null unless a reference exists.</summary>
    double? RatioToReference,
    /// <summary>Whether the goal declared a collapse at all.</summary>
    bool Collapsed,
    /// <summary>Whether the declared search ceiling was reached without a collapse.</summary>
    bool SearchCapped,
    /// <summary>Whether the fold carried partial-result markers (residency/crash/stale runs).</summary>
    bool Partial,
    /// <summary>Free device memory remaining after the estimated ceiling KV bytes (MiB), from the host-side estimate.</summary>
    int? HeadroomMib,
    /// <summary>Runtime ceiling verification — a pinned-ceiling reload whose reported load respected the pinned context (subprocess-agent Phase D).</summary>
    CeilingVerification? Verification,
    /// <summary>How many consecutive walked windows the runtime verification preceded — the chain's stepped-down count, reported, not enforced.</summary>
    int SteppedDown,
    /// <summary>Honest one-liner — capped/partial/no-window/verification notes.</summary>
    string Note);
