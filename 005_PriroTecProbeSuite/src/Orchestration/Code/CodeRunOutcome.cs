using PriroTec.Runbook.Contracts;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>
/// Kod-task'inin bir kosumdaki ham siniflamasi -- bir kosumun tasidigi veri.
/// </summary>
public sealed record CodeRunOutcome(
    string TaskId,
    int Repeat,
    CodeCheck Gate,
    CodeCheck RepoBuild,
    CodeCheck RepoSuite,
    CodeCheck Acceptance,
    string? InstrumentBlock = null,
    IReadOnlyList<string>? FailedAcceptanceCases = null)
{
    /// <summary>
    /// Verdict enstruman once: tutulamadiysa COZUMLENMEMIS'tir, PASS ya da FAIL DIYE OKUNAMAZ.
    /// </summary>
    public CodeRunVerdict Verdict
    {
        get
        {
            if (InstrumentBlock is not null)
            {
                return CodeRunVerdict.Ungradable;
            }
            return Gate != CodeCheck.Clean || RepoBuild != CodeCheck.Clean ||
                   RepoSuite != CodeCheck.Clean || Acceptance != CodeCheck.Clean
                ? CodeRunVerdict.Fail
                : CodeRunVerdict.Pass;
        }
    }

    /// <summary>
    /// DOMINANT BASARISIZLIK -- TEK deger. Enstruman once
    /// (<c>InstrumentBlock</c> varsa Ungradable); ardindan ilk temiz olmayan kriter:
    /// Gate &gt; Build &gt; Suite &gt; Acceptance; hepsi temizse <c>None</c>.
    /// </summary>
    public CodeFailureClass FailureClass
    {
        get
        {
            if (InstrumentBlock is not null)
            {
                return CodeFailureClass.Ungradable;
            }
            if (Gate != CodeCheck.Clean)
            {
                return CodeFailureClass.GateViolation;
            }
            if (RepoBuild != CodeCheck.Clean)
            {
                return CodeFailureClass.BuildFail;
            }
            if (RepoSuite != CodeCheck.Clean)
            {
                return CodeFailureClass.SuiteFail;
            }
            return Acceptance != CodeCheck.Clean ? CodeFailureClass.AcceptanceFail : CodeFailureClass.None;
        }
    }
}

/// <summary>Bir kod-task'inin bir tekrardaki notlandirilabilir sonucu.</summary>
public enum CodeRunVerdict
{
    /// <summary>Enstruman engeli -- kosum notlanamaz.</summary>
    Ungradable,

    /// <summary>Tum kriterler temiz.</summary>
    Pass,

    /// <summary>En az bir kriter temiz degil.</summary>
    Fail
}

/// <summary>Temiz olmayan ilk kriter.</summary>
public enum CodeFailureClass
{
    None,
    Ungradable,
    GateViolation,
    BuildFail,
    SuiteFail,
    AcceptanceFail
}

/// <summary>Bir task'in tum tekrarlari uzerinden toplu sonucu.</summary>
public sealed record CodeTaskRollup(
    string TaskId,
    CodeTaskOutcome Outcome,
    CodeFailureClass? DominantFailure,
    int GradableRepeats,
    int TotalRepeats,
    IReadOnlyList<string>? FailedAcceptanceCases = null);
