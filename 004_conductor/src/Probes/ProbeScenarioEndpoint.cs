/*
 * Serves the bundled Probe scenarios (review, path, dispatch and code) as one read-only view. A
 * single check of the run store decides whether any run is still in progress, and that flag goes
 * to the review, path and dispatch mappers, which then blank their expected-answer fields. When
 * the flag is set, a coded notice carrying the open-run count is attached as text, code and
 * params. The scenarios are read from disk as a five-part tuple and each part is mapped by its own
 * helper.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Orchestration.Cli;
using PriroTec.ProbeSuite.Orchestration.Code;
using PriroTec.ProbeSuite.Orchestration.Dispatch;
using PriroTec.ProbeSuite.Orchestration.Review;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Probes;

/// <summary>The conductor's artifact/data view of the bundled Probe axes. While any run is not yet terminal, the ground-truth fields are withheld.</summary>
public static class ProbeScenarioEndpoint
{
    /// <summary>
    /// The key looks up the localized notice and is also returned as the view's code, so clients
    /// can match on it.
    /// </summary>
    public const string RedactedCode = "probe.scenario.redacted";

    public static IResult GetScenarios(IProbeRunStore runStore)
    {
        var nonTerminal = runStore.ListNonTerminal();
        // For example, two non-terminal runs give active = true and a count of 2 in both the
        // message and its params.
        bool active = nonTerminal.Count > 0;
        // With no active run this stays null, so the notice text, code and params in the view all
        // come out null.
        var red = active
            ? CodedText.Of(RedactedCode, ConductorMessages.Text(RedactedCode, ("count", nonTerminal.Count)),
                ("count", nonTerminal.Count))
            : null;

        var (review, cases, path, dispatch, code) = ProbeDiskReads.LoadScenarios();
        return Results.Ok(new ProbeScenarioView(active, red?.Text, ToReview(review, cases, active), ToPath(path, active),
            ToDispatch(dispatch, active), ToCode(code), red?.Code, red?.Params));
    }

    private static DispatchScenarioView ToDispatch(DispatchScenario scenario, bool redacted)
    {
        var c = scenario.Certification;
        // The axis is a fixed literal here, while the other mappers normalize the scenario's own
        // axis.
        return new DispatchScenarioView(scenario.Probe, "kabiliyet/dispatch", scenario.SuiteVersion,
            new DispatchCriterionView(c.Metric, c.MinPassCount, c.EscalateFalseNegativeMax, c.Text),
            [.. scenario.Tasks.Select(t => new DispatchTaskView(t.Id, t.Prompt, redacted ? null : t.Expected.Pattern))]);
    }

    private static CodeScenarioView ToCode(CodeTaskScenario scenario)
    {
        var c = scenario.Certification;
        // There is no redaction flag for code tasks, so task text always passes through; the
        // criterion is null when the scenario has no certification.
        return new CodeScenarioView(scenario.ScenarioId, MeasurementAxisIds.Normalize(scenario.Axis), scenario.CorpusId,
            c is null ? null : new CodeCriterionView(c.Unit, c.Metric, c.OpenMin, c.RedBelow, c.Repeats, c.Text),
            [.. scenario.Tasks.Select(t => new CodeTaskView(t.Id, t.Scale, t.TaskText))]);
    }

    private static ReviewScenarioView ToReview(ReviewCliScenario cli, ReviewCaseScenario cases, bool redacted)
    {
        var c = cli.Certification;
        // Each case keeps its name, diff and task, while verdict, must-mention and note are nulled
        // one by one. Coverage floor is null whenever the criterion has no denominator.
        return new ReviewScenarioView(cli.ScenarioId, MeasurementAxisIds.Normalize(cli.Axis), cli.Rubric, cli.CaseSetId,
            cli.Topology, cli.BaselineRef, cli.ToolSurface, cases.Task,
            c is null ? null : new ReviewCriterionView(c.Unit, c.Metric, c.OpenMin, c.RedBelow, c.FalseAlarmMax,
                c.CriterionVersion, c.Denominator?.CoverageFloor, c.Text),
            [.. cases.Cases.Select(c => new ReviewCaseView(c.Name, c.Diff, c.Task,
                redacted ? null : c.ExpectedVerdict, redacted ? null : c.MustMention, redacted ? null : c.Note))]);
    }

    private static PathScenarioView ToPath(CliTrapScenario scenario, bool redacted)
    {
        var c = scenario.Certification;
        // The expectation is null when redacted and also when a trap declares none. Only the file
        // names (dictionary keys) are exposed, and a missing file map becomes an empty list.
        return new PathScenarioView(scenario.ScenarioId, MeasurementAxisIds.Normalize(scenario.Axis), scenario.ToolSurface,
            scenario.FixtureDir,
            c is null ? null : new PathCriterionView(c.Unit, c.Metric, c.OpenMin, c.RedBelow, c.Repeats, c.CriterionVersion, c.Text),
            [.. scenario.Traps.Select(t => new TrapView(t.Id, t.Title, t.Recipe,
                redacted || t.Expect is null ? null
                : new TrapExpectationView(t.Expect.Files?.Keys.ToList() ?? [], t.Expect.NoStray, t.Expect.WeakSignal,
                    t.Expect.ContradictionWhenAlso)))]);
    }
}
