namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>Bir gorevin tekrarlarindan toplanan sonuc; karisik tekrar Unstable'dir.</summary>
public enum CodeTaskOutcome
{
    Pass,
    Fail,
    Unstable,
    Ungradable,
}
