/*
 * Prepares and removes per-run fixture working directories for probe runs. ProbeFixtureWorkRoot
 * makes a root path absolute and derives a run-{runId} subdirectory for each run. ProbeRunFixtures
 * resolves a fixture version from the store and checks that it belongs to the requested scenario.
 * It then gathers the scenario, criteria and codebase contents, deletes every existing directory
 * under the root and materializes the new workspace there. Store and filesystem failures surface
 * as probe errors, while Release reports a failed deletion as false.
 */
namespace PriroTec.Conductor.Probes;

using PriroTec.ProbeSuite.Orchestration.Fixtures;

/// <summary>
/// Kosu basina calisma dizinlerinin kok'u.
/// </summary>
public sealed class ProbeFixtureWorkRoot
{
    public const string DirName = "probe-fixture-work";

    /// <summary>
    /// Resolving to a full path once makes every run directory derived from Root absolute, even for
    /// a relative root; for example, Root "/w" with runId "42" gives "/w/run-42".
    /// </summary>
    public ProbeFixtureWorkRoot(string root) => Root = Path.GetFullPath(root);

    public string Root { get; }

    /// <summary>
    /// Kosu basina calisma dizininin yolu: <c>run-{runId}</c>.
    /// </summary>
    public string For(string runId) => Path.Combine(Root, "run-" + runId);
}

public sealed class ProbeRunFixtures
{
    private readonly IProbeFixtureStore store;
    private readonly ProbeFixtureWorkRoot workRoot;

    public ProbeRunFixtures(IProbeFixtureStore store, ProbeFixtureWorkRoot workRoot)
    {
        this.store = store;
        this.workRoot = workRoot;
    }

    /// <summary>Son surumun id'si; surum yoksa null.</summary>
    public string? LatestVersion(string scenarioId) => store.Latest(scenarioId)?.Id;

    public ProbeFixtureWorkspace Open(string scenarioId, string versionId, string runId)
    {
        // A null versionId, an id unknown to the store and a version of another scenario (ordinal
        // comparison) all end in the same FixtureVersionMissing error.
        var version = versionId is null ? null : store.Find(versionId);
        if (version is null || !string.Equals(version.ScenarioId, scenarioId, StringComparison.Ordinal))
            throw ProbeErrors.FixtureVersionMissing(scenarioId, versionId).ToException();

        // Each requested kind needs both a fixture entry and stored content, so scenario, criteria
        // and codebase are all mandatory; either gap throws FixtureOpenFailed naming the kind.
        byte[] Content(string kind)
        {
            var summary = version.Fixtures.FirstOrDefault(f => f.Kind == kind)
                ?? throw ProbeErrors.FixtureOpenFailed(version!.Id, $"surum '{kind}' fiksturu tasimiyor").ToException();
            return store.ReadContent(summary.Id)
                ?? throw ProbeErrors.FixtureOpenFailed(version!.Id, $"'{kind}' fiksturunun icerigi ({summary.Id}) depoda yok").ToException();
        }

        var scenario = version.Fixtures.FirstOrDefault(f => f.Kind == "scenario");
        var codebase = version.Fixtures.FirstOrDefault(f => f.Kind == "codebase");

        // The file name falls back to scenarioId plus ".json" when the scenario entry has no file
        // name, so "s1" gives "s1.json"; the codebase baseline reference may stay null.
        var input = new ProbeFixtureInput(
            version.Id,
            scenario?.FileName ?? scenarioId + ".json",
            Content("scenario"),
            Content("criteria"),
            Content("codebase"),
            codebase?.BaselineRef);
        try
        {
            // Clearing runs inside the try, so a failure while deleting old directories is wrapped
            // into FixtureOpenFailed just like a materialization failure.
            ClearStale();
            return ProbeFixtureWorkspaces.Materialize(workRoot.For(runId), input);
        }
        catch (Exception ex) when (ex is ProbeFixtureWorkspaceException or IOException or UnauthorizedAccessException)
        {
            throw ProbeErrors.FixtureOpenFailed(version.Id, ex.Message).ToException();
        }
    }

    /// <summary>
    /// Calisma dizinini siler; silinemezse false doner.
    /// </summary>
    public static bool Release(ProbeFixtureWorkspace fixture)
    {
        try
        {
            ProbeFixtureWorkspaces.Delete(fixture.Root);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Kokun altinda kalan eski calisma dizinlerini siler.
    /// </summary>
    private void ClearStale()
    {
        // A root that was never created has nothing to clear.
        if (!Directory.Exists(workRoot.Root)) return;
        foreach (var dir in Directory.EnumerateDirectories(workRoot.Root))
            ProbeFixtureWorkspaces.Delete(dir);
    }
}
