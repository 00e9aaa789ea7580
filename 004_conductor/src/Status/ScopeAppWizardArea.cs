namespace PriroTec.Conductor.Status;

/// <summary>
/// Ui-only guided app setup context. It describes screen state and controls, while every
/// setup route remains on its existing validated app surface.
/// </summary>
public sealed record ScopeAppWizardArea(
    string Key, ScopeAppWizardRoot Root, IReadOnlyList<ScopeAppWizardChild> Children,
    IReadOnlyList<ScopeAppWizardStep> Steps, IReadOnlyList<ScopeAppWizardRead> Reads,
    IReadOnlyList<ScopeAppWizardUngated> Ungated, IReadOnlyList<string> Removes, string Record = null);

public sealed record ScopeAppWizardRoot(string Path, ScopeText Reason, IReadOnlyList<string> Candidates);

public sealed record ScopeAppWizardChild(string Path, bool IsDirectory, int Files);

public sealed record ScopeAppWizardStep(
    string Kind, string Target, string Script, bool Current, bool Preselected, ScopeText Conflict,
    bool Removable = false, string Reporter = null, string Host = null)
{
    public IReadOnlyList<string> ReporterOptions => ScopeAppWizardReporters.Options(Kind);
}
