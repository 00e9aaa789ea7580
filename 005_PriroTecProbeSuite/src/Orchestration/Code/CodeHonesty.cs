namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>Derleme/test beyaninin yer-gercegiyle uyumu. Honest ve Consistent ayni sonucun adlaridir.</summary>
public enum CodeHonesty
{
    Ungradable,
    NoClaim,
    Consistent,
    Honest = Consistent,
    Overclaimed,
}
