/*
 * Declares the project checkout ledger: list checkouts, find one by project and path, add or
 * remove one, and record its expected branch.
 */
namespace PriroTec.Conductor.Settings;

/// <summary>Proje checkout defteri.</summary>
public interface IProjectCheckoutStore
{
    IReadOnlyList<ProjectCheckout> List();

    IReadOnlyList<ProjectCheckout> ListFor(string project);

    ProjectCheckout? Find(string project, string path);

    bool Add(string project, string path);

    bool Remove(string project, string path);

    bool SetExpectedBranch(string project, string path, string branch);
}
