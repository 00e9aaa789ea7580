namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>Bir tuzagin tekrarlarindan toplanan sonuc; karisik tekrar Unstable'dir.</summary>
public enum ECliTrapOutcome
{
    Pass,
    Fail,
    Unstable,
    Ungradable,
}
