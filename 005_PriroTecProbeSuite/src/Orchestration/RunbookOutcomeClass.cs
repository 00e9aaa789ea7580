namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// Bir eksen kosumunun sonuc sinifi. Ayni sinifin iki adi olan uyeler ayni degeri tasir
/// (Pass=Passed, Fail=AxisRed, Measurement=Conditional=Measured, Blocked=ToolBlocked, Failed=RunFailed).
/// </summary>
public enum RunbookOutcomeClass
{
    Passed,
    Pass = Passed,
    AxisRed,
    Fail = AxisRed,
    Measured,
    Measurement = Measured,
    Conditional = Measured,
    ToolBlocked,
    Blocked = ToolBlocked,
    PreExecutionBlock,
    NotRun,
    SkippedByDecision,
    RunCompleted,
    RunFailed,
    Failed = RunFailed,
    Incomplete,
}
