namespace PriroTec.Conductor.Settings;

/// <summary>Proje kokunun bicimi: tek repo ya da repolari tasiyan klasor.</summary>
public enum ProjectRootKind
{
    Folder,
    Repo,
}
