using PriroTec.ConductorScope;

namespace PriroTec.Conductor.Status;

/// <summary>One per-step question row.</summary>
public sealed record ScopeAppWizardStepQuestion(
    string Key,
    string Kind,
    string Target,
    string? Script,
    bool Current,
    bool Preselected,
    ScopeText Conflict,
    bool? Accept,
    string? Reporter = null,
    string? Host = null)
{
    /// <summary>The reporter set for this kind.</summary>
    public IReadOnlyList<string> ReporterOptions => ScopeAppWizardReporters.Options(Kind);
}

/// <summary>A read result: path, state, reason, keep flag and source evidence.</summary>
public sealed record ScopeAppWizardRead(
    string Path,
    string State,
    ScopeText Reason,
    bool Keep,
    ScopeAppWizardSource Source,
    ScopeAppWizardSource LastMove);

/// <summary>Source evidence: commit, subject, task reference and phase.</summary>
public sealed record ScopeAppWizardSource(
    string? Commit,
    string? Subject,
    string? TaskRef,
    int? Phase);

/// <summary>A per-prefix ungated entry and whether it was moved.</summary>
public sealed record ScopeAppWizardUngated(
    string Prefix,
    string Gate,
    bool Moved);

/// <summary>Derived use areas plus defaults and candidates.</summary>
public sealed record ScopeAppWizardUses(
    IReadOnlyList<ScopeAppWizardUse> Areas,
    IReadOnlyList<ScopeWizardDefaultQuestion> Defaults,
    IReadOnlyList<ScopeAppWizardUseCandidate> Candidates);
