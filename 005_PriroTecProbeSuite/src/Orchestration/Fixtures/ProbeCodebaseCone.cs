namespace PriroTec.ProbeSuite.Orchestration.Fixtures;

/// <summary>Kod tabani konisinin baselineRef'te bulunan ve bulunmayan (atlanan) yollari.</summary>
public sealed record ProbeCodebaseCone(IReadOnlyList<string> Present, IReadOnlyList<string> Skipped)
{
    /// <summary>Arsiv pathspec'leri: bulunan yollar, gizli yollar <c>:(exclude)</c> ile disarida.</summary>
    public IReadOnlyList<string> Pathspecs(ProbeCodebasePlan codebase) =>
        [.. Present, .. codebase.Excluded.Select(x => ":(exclude)" + x)];

    /// <summary>Arsivde olmasi gereken dosyalar: bulunan yollarin altindaki blob'lar, gizli yollar haric.</summary>
    public IReadOnlyList<string> ExpectedFiles(string repoRoot, ProbeCodebasePlan codebase) =>
        [.. Present.SelectMany(p => ProbeFixtureGit.ListTree(repoRoot, codebase.BaselineRef, p, recursive: true))
            .Where(i => i.Type == "blob" && !codebase.Excluded.Any(x => ProbeFixturePlan.IsUnder(i.Path, x)))
            .Select(i => i.Path).Distinct(StringComparer.Ordinal)];
}
