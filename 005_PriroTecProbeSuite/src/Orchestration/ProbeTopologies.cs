namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// The coded topology values of an experiment's axes, recorded as data.
/// </summary>
/// <remarks>
/// These values are versioned metadata: a rename changes that metadata.
/// </remarks>
public static class ProbeTopologies
{
    public const string Unknown = "unknown";
    public const string Text = "text";
    public const string FunctionCalling = "fc";
    public const string StructuredOutput = "so";

    /// <summary>
    /// Curated-CLI topology: the model reaches its tool surface through a
    /// CLI agent harness rather than a wire format.
    /// </summary>
    public const string CuratedCli = "cli-curate";

    /// <summary>Closed vocabulary of known topology values.</summary>
    public static IReadOnlyCollection<string> All { get; } =
        [Unknown, Text, FunctionCalling, StructuredOutput, CuratedCli];

    /// <summary>True for any known axis value.</summary>
    public static bool IsKnown(string? topology) =>
        topology is not null && All.Contains(topology, StringComparer.Ordinal);

    /// <summary>Retired topology labels mapped to their current values.</summary>
    public static IReadOnlyDictionary<string, string> LegacyAliases { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["kurate-cli"] = CuratedCli
        };

    /// <summary>A legacy alias is mapped to its current value. Anything else is
    /// returned as supplied so validation still sees the unknown label.</summary>
    public static string Normalize(string topology) =>
        LegacyAliases.TryGetValue(topology, out var current) ? current : topology;

    /// <summary>
    /// Derives the axis value a transport variant writes. Tool-call
    /// and structured-output arms map to <see cref="FunctionCalling"/>/
    /// <see cref="StructuredOutput"/>; an empty variant is
    /// <see cref="Unknown"/>; everything else is text-shaped.
    /// </summary>
    public static string FromVariant(string? variant)
    {
        if (string.IsNullOrWhiteSpace(variant)) return Unknown;
        var v = variant.Trim().ToLowerInvariant();
        if (v.EndsWith(StructuredOutput, StringComparison.Ordinal)) return StructuredOutput;
        if (v.EndsWith(FunctionCalling, StringComparison.Ordinal)) return FunctionCalling;
        return Text;
    }
}
