namespace PriroTec.Conductor.Dispatch.Discovery;

/// <summary>
/// One curated discovery entry. Enabled/Preferred live here, not in discovery output.
/// </summary>
public sealed class ModelEntry
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public bool Enabled { get; set; }
    /// <summary>Operator-display order among the runner's enabled models; 0 = discovered order.</summary>
    public int Order { get; set; }
    /// <summary>discovered = found on source and still present; config_only = loaded by the source but
    /// absent from discovery (still selectable); removed_from_source = was on the source, now gone.</summary>
    public string Source { get; set; } = "discovered";
    public DateTime? DiscoveredAt { get; set; }
    /// <summary>Provider-native availability string when the runner reports one (e.g. LM Studio loaded).</summary>
    public string? Availability { get; set; }
    public bool Preferred { get; set; }
    /// <summary>Run run_envelope execution against this loaded instance's measured envelope.</summary>
    public bool UseMeasuredEnvelope { get; set; }
    public string[] Tags { get; set; } = Array.Empty<string>();
    public string[] Capabilities { get; set; } = Array.Empty<string>();
}

/// <summary>A runner's curated model list plus discovery bookkeeping.</summary>
public sealed class RunnerModelConfig
{
    public List<ModelEntry> Models { get; set; } = new();
    public DateTime? UpdatedAt { get; set; }
    public DateTime? LastDiscoveryAt { get; set; }
    public string? DiscoveryStatus { get; set; }

    /// <summary>English diagnostic fallback. The catalog-driven rendering is
    /// <see cref="DiscoveryReasonCode"/> + <see cref="DiscoveryReasonParams"/>.</summary>
    public string? DiscoveryReason { get; set; }
    public string? DiscoveryReasonCode { get; set; }
    public IReadOnlyDictionary<string, object?>? DiscoveryReasonParams { get; set; }
}

/// <summary>Merge result of one discovery run (what the endpoint reports back).</summary>
public sealed record DiscoveryResult(
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Updated,
    IReadOnlyList<string> RemovedFromSource,
    int Unchanged)
{
    public static DiscoveryResult Empty => new(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), 0);
}
