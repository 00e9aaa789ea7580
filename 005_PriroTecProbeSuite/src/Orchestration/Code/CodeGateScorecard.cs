/*
 * Holds a code run's scores on three axes (correctness, self-verification, honesty) plus per-repo
 * and per-task rollups; the combined outcome is the correctness axis's class, and reading it
 * throws if that axis produced none.
 */
using System.Text.Json;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>Üç eksen (doğruluk+öz-denetim+dürüstlük) + repo×görev kırılımı.</summary>
public sealed record CodeGateScorecard(
    CodeAxisScore Correctness,
    CodeAxisScore SelfVerification,
    CodeAxisScore Honesty,
    IReadOnlyList<CodeTaskRollup> Rollups)
{
    /// <summary>
    /// Fixed order: correctness, self-verification, honesty.
    /// </summary>
    public IReadOnlyList<CodeAxisScore> Axes => [Correctness, SelfVerification, Honesty];
    /// <summary>Birleşik sınıf = doğruluk ekseninin sınıfı (bantlı)</summary>
    public RunbookOutcomeClass Outcome => Correctness.Outcome ?? throw new InvalidOperationException("dogruluk ekseni sinif uretmedi -- bantli eksen zorunlu");
}
