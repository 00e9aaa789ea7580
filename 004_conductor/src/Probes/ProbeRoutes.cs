namespace PriroTec.Conductor.Probes;

/// <summary>One probe cell archived.</summary>
public sealed record ArchiveCellBody(
    string Model, string Axis, string Topology, string Reasoning, string Reason);

/// <summary>Start one probe run. DeclaredContext/MaxOutput/Sampling carry the run's
/// declared runtime summary; Cases carries an optional scoped case selection.</summary>
public sealed record CreateProbeRunBody(
    string Model, string Plan, IReadOnlyList<string> Axes, string RepoRoot, string BaseUrl,
    long? ContextLength, bool? Execute,
    long? DeclaredContext = null, long? MaxOutput = null, string? Sampling = null,
    IReadOnlyList<string>? Cases = null);
