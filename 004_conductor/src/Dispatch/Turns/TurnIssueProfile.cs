/*
 * Maps an issue stage to its work type: intake becomes analysis, acceptance becomes review, and
 * any other stage throws.
 */
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnIssueProfile
{
    public const string AnalystRole = "analyst";

    public static string WorkTypeOf(string stage)
        => stage switch
        {
            "intake" => "analysis",
            "acceptance" => "review",
            _ => throw TurnErrors.IssueWorkStageUnknown(stage),
        };
}
