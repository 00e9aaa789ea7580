namespace PriroTec.Conductor.Status;

/// <summary>One discovered area inside a package.</summary>
public sealed record ScopeWizardReadCandidate(
    string Area,
    string Package,
    string Path,
    IReadOnlyList<ScopeWizardImport> Evidence,
    string? Record,
    bool? OutsideCone,
    bool Existing,
    bool Preselected,
    ScopeText Reason);
