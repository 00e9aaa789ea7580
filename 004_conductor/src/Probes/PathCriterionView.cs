/*
 * Immutable record holding a unit, metric, two thresholds, repeat count, version and text.
 */
namespace PriroTec.Conductor.Probes;

public sealed record PathCriterionView(string Unit, string Metric, double OpenMin, double RedBelow, int Repeats, string CriterionVersion, string Text);
