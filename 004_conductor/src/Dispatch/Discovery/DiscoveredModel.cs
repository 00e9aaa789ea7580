namespace PriroTec.Conductor.Dispatch.Discovery;

/// <summary>Kaynagin bildirdigi tek model; Tags kaynak etiketleri, Capabilities yetenekler.</summary>
public sealed record DiscoveredModel(
    string Id,
    string Label,
    string Source,
    IReadOnlyList<string> Tags,
    IReadOnlyList<string> Capabilities,
    string? Availability = null,
    bool Preferred = false);
