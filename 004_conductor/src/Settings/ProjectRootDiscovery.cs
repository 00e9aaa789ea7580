namespace PriroTec.Conductor.Settings;

/// <param name="Repos">proje altinda bulunan git repo yollari</param>
/// <param name="Excluded">paylasilan kokle yaygin tuzak (worktree yeri) olarak atlanan yollar</param>
public sealed record ProjectRootDiscovery(
    ProjectRootKind Kind,
    IReadOnlyList<string> Repos,
    IReadOnlyList<ExcludedRepo> Excluded);
