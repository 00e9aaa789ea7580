namespace PriroTec.ProbeSuite.Orchestration.Review;

/// <summary>Vakanin 2x2 tablodaki yeri (kusurlu/kusursuz x FAIL/PASS) ya da notlanamaz.</summary>
public enum ReviewCaseOutcome
{
    Caught,
    Missed,
    CleanOk,
    FalseAlarm,
    Ungradable,
}
