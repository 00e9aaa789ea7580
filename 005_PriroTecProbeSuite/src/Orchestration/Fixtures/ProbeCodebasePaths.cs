namespace PriroTec.ProbeSuite.Orchestration.Fixtures;

/// <summary>Koni yollarini baselineRef'e karsi cozer: revizyonda olan yol pakete girer, olmayan atlanir ve adlanir.</summary>
public static class ProbeCodebasePaths
{
    public static ProbeCodebaseCone Resolve(string repoRoot, ProbeCodebasePlan codebase)
    {
        var present = codebase.ConePaths.Where(p => ProbeFixtureGit.Succeeds(repoRoot, "cat-file", "-e", $"{codebase.BaselineRef}:{p}")).ToList();
        return new ProbeCodebaseCone(present, [.. codebase.ConePaths.Except(present)]);
    }
}
