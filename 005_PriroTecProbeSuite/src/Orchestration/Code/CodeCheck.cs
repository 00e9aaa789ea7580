namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>Bir dogruluk katmaninin sonucu. Pass/Passed/Clean ayni sonucun adlaridir.</summary>
public enum CodeCheck
{
    NotRun,
    Pass,
    Passed = Pass,
    Clean = Pass,
    Failed,
}
