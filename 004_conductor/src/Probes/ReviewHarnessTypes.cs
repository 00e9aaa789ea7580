using System.Collections.Generic;
using PriroTec.AgentCli;

namespace PriroTec.Conductor.Probes;

/// <summary>Wire view of a review scenario.</summary>
public sealed record ReviewScenarioView(
    string ScenarioId, string Axis, string Rubric, string CaseSetId,
    string Topology, string BaselineRef,
    IReadOnlyList<string> ToolSurface,
    string Task,
    ReviewCriterionView Criterion,
    IReadOnlyList<ReviewCaseView> Cases);

/// <summary>Criterion wire (one per scenario; spans the scenario's whole case set).</summary>
public sealed record ReviewCriterionView(
    string Unit, string Metric,
    double OpenMin, double RedBelow, int FalseAlarmMax,
    string CriterionVersion,
    double? CoverageFloor,
    string Text);

/// <summary>Case wire (must_mention may be absent).</summary>
public sealed record ReviewCaseView(
    string Name, string Diff, string Task, string ExpectedVerdict,
    IReadOnlyList<string>? MustMention, string Note);

/// <summary>A scenario whose task runs against a fixture directory, with its traps.</summary>
public sealed record PathScenarioView(
    string ScenarioId, string Axis, IReadOnlyList<string> ToolSurface,
    string FixtureDir, PathCriterionView Criterion, IReadOnlyList<TrapView> Traps);
