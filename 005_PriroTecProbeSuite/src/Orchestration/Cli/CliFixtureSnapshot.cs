namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>Kosum sonrasi fikstur durumu ve artik dosyalar.</summary>
public static class CliFixtureSnapshot
{
    /// <summary>Fikstur dizinindeki her dosya: dizine gore ileri egik cizgili yol -> icerik.</summary>
    public static IReadOnlyDictionary<string, string> Capture(string fixtureDir) =>
        !Directory.Exists(fixtureDir)
            ? new Dictionary<string, string>()
            : Directory.EnumerateFiles(fixtureDir, "*", SearchOption.AllDirectories)
                .ToDictionary(f => Rel(fixtureDir, f), File.ReadAllText, StringComparer.Ordinal);

    /// <summary>
    /// Is agacinda tuzagin ne fiksturunde ne de beklentisinde adlanan dosyalar (fikstur disindakiler
    /// is agacina gore adlanir).
    /// </summary>
    public static IReadOnlyList<string> StrayPaths(string workDir, string fixtureDir, CliTrap trap)
    {
        if (!Directory.Exists(workDir)) return [];
        var known = trap.Fixture.Keys.Concat(trap.Expect?.Files?.Keys ?? []).ToHashSet(StringComparer.Ordinal);
        return Directory.EnumerateFiles(workDir, "*", SearchOption.AllDirectories)
            .Where(f => !known.Contains(Rel(fixtureDir, f)))
            .Select(f => Rel(workDir, f))
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    private static string Rel(string root, string file) => Path.GetRelativePath(root, file).Replace('\\', '/');
}
