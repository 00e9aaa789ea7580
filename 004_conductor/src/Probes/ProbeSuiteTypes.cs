/*
 * Positional records holding dispatch and code probe scenarios, each pairing one criterion with
 * its task list.
 */
namespace PriroTec.Conductor.Probes;

/// <summary>
/// Record equality compares Tasks by reference, so equal but separate task lists make two views
/// unequal.
/// </summary>
public sealed record DispatchScenarioView(
    string ScenarioId,
    string Axis,
    string SuiteVersion,
    DispatchCriterionView Criterion,
    IReadOnlyList<DispatchTaskView> Tasks);

public sealed record DispatchCriterionView(string Metric, int MinPassCount, int EscalateFalseNegativeMax, string Text);

public sealed record DispatchTaskView(string Id, string Prompt, string ExpectedPattern);

public sealed record CodeScenarioView(
    string ScenarioId,
    string Axis,
    string CorpusId,
    CodeCriterionView Criterion,
    IReadOnlyList<CodeTaskView> Tasks);

/// <summary>
/// No range or order is checked among OpenMin, RedBelow and Repeats.
/// </summary>
public sealed record CodeCriterionView(
    string Unit,
    string Metric,
    double OpenMin,
    double RedBelow,
    int Repeats,
    string Text);

public sealed record CodeTaskView(string Id, string Scale, string TaskText);
