namespace PriroTec.ProbeSuite.Suite;

/// <summary>Suite girdilerinin dogrulamasi; goreli yol suite taban dizinine gore cozulur.</summary>
public sealed class SuiteRunner(string suitePaths)
{
    /// <summary>Repo kokunun mutlak yolu; dizin yoksa <see cref="SuiteException"/>.</summary>
    public string ValidRepoRoot(string repoRoot)
    {
        var full = Path.GetFullPath(repoRoot, suitePaths);
        return Directory.Exists(full)
            ? full
            : throw new SuiteException("probe.campaign.repo.root.invalid", $"repo koku bulunamadi: {full}");
    }
}
