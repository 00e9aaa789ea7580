/*
 * Describes a published probe campaign with its per-axis results, and the topology and reasoning
 * mode a probe run used, read from an evidence JSON file. A missing path, an I/O or JSON failure,
 * or a root that is not an object gives the shared configuration with both fields set to
 * "unknown". Variant-to-topology and reasoning mapping are delegated to the ProbeSuite
 * orchestration helpers.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace PriroTec.Conductor.Probes;

public sealed record CampaignPublication(
    ProbeCampaignRecord Campaign,
    IReadOnlyList<AxisPublishResult> Axes);

public sealed record ProbeConfiguration(string Topology, string Reasoning)
{
    public const string Unknown = "unknown";
    public const string TopologyText = "text";
    public const string TopologyFunctionCalling = "fc";
    public const string TopologyStructuredOutput = "so";
    public const string TopologyCuratedCli = "cli-curate";

    /// <summary>
    /// Gives the curated CLI topology when SameAxis matches the axis to "kabiliyet/review", and
    /// null for any other axis.
    /// </summary>
    public static string? RequiredTopology(string axis) =>
        PriroTec.ProbeSuite.Orchestration.MeasurementAxisIds.SameAxis(axis, "kabiliyet/review") ? TopologyCuratedCli : null;

    public static ProbeConfiguration UnknownConfiguration { get; } = new(Unknown, Unknown);

    public static ProbeConfiguration FromEvidenceFile(string evidencePath)
    {
        if (string.IsNullOrWhiteSpace(evidencePath) || !File.Exists(evidencePath))
            return UnknownConfiguration;
        // Only IOException and JsonException fall back to unknown; any other exception propagates
        // to the caller.
        try { return FromEvidenceJson(File.ReadAllText(evidencePath)); }
        catch (Exception e) when (e is IOException or JsonException) { return UnknownConfiguration; }
    }

    public static ProbeConfiguration FromEvidenceJson(string json)
    {
        JsonElement root;
        try { root = JsonDocument.Parse(json).RootElement; } catch (JsonException) { return UnknownConfiguration; }
        // An array or scalar root, such as "[]", yields UnknownConfiguration instead of a partly
        // read configuration.
        return root.ValueKind == JsonValueKind.Object
            ? new ProbeConfiguration(TopologyFromVariant(Text(root, "variant")), ReasoningFrom(root))
            : UnknownConfiguration;
    }

    public static string TopologyFromVariant(string? variant) =>
        PriroTec.ProbeSuite.Orchestration.ProbeTopologies.FromVariant(variant);

    public static string ReasoningFrom(JsonElement root) =>
        PriroTec.ProbeSuite.Orchestration.ProbeReasoningModes.FromEvidence(root);

    /// <summary>
    /// Gives null when the property is absent or not a string, so a numeric "variant" reaches
    /// TopologyFromVariant as null.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
}
