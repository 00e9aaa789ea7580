namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>Bir olcum yolunun deneysel islevi.</summary>
public enum PathFunction
{
    Kabiliyet,
    Tavan,
    Yol,
    Nitelik,
    Girdi,
}
