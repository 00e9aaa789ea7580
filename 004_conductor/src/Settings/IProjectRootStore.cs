/*
 * Declares a store holding one root folder path per project, with list, find, set and delete.
 */
namespace PriroTec.Conductor.Settings;

/// <summary>Proje basina kok klasor deposu.</summary>
public interface IProjectRootStore
{
    IReadOnlyList<ProjectRoot> List();

    ProjectRoot? Find(string project);

    void Set(string project, string path);

    bool Delete(string project);
}
