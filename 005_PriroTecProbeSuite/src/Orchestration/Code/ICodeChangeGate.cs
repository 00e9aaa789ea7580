namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>Degisiklik kapisi: tabana karsi <c>git diff --numstat</c> ciktisini kapi ayariyla hukme baglar.</summary>
public interface ICodeChangeGate
{
    CodeChangeGateVerdict Evaluate(string? numstat, CodeChangeGateConfig config, IReadOnlyList<string>? allowedPaths);
}
