/*
 * Maps each runbook outcome class to its fixed register label string.
 */
namespace PriroTec.ProbeSuite.Orchestration;

public static class RegisterOutcomeClasses
{
    public static string From(RunbookOutcomeClass outcome) => outcome switch
    {
        RunbookOutcomeClass.Passed => "GECER",
        RunbookOutcomeClass.AxisRed => "RED-E",
        RunbookOutcomeClass.Measured => "OLCULDU",
        _ => "KOSULAMADI"
    };
}
