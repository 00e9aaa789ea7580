namespace PriroTec.Conductor.Status;

/// Scope-wizard codes owned by Conductor's request use-cases.
public static class ScopeWizardEditCodes
{
    public const string Path = "scope.wizard.edit.path";
    public const string StepInvalid = "scope.wizard.edit.step.invalid";
    public const string Outside = "scope.wizard.edit.outside";
    public const string Invalid = "scope.wizard.edit.invalid";
    public const string ConeOverlap = "scope.wizard.cone.overlap";
    public const string AreaMissing = "scope.wizard.area.missing";
    public const string SharedAmbiguous = "scope.wizard.shared.ambiguous";
    public const string DefaultScope = "scope.wizard.default.scope";
    public const string ModuleScopes = "scope.wizard.module.scopes";
    public const string AreaLost = "scope.wizard.area.lost";
    public const string AppLost = "scope.wizard.app.lost";
    public const string Coverage = "scope.wizard.coverage";
    public const string CodeOrphaned = "scope.wizard.code.orphaned";
    public const string Unchanged = "scope.wizard.unchanged";
    public const string ApplySetup = "scope.wizard.apply.setup";

    public static readonly IReadOnlyList<string> All =
    [
        Path, StepInvalid, Outside, Invalid, ConeOverlap, AreaMissing, SharedAmbiguous,
        DefaultScope, ModuleScopes, AreaLost, AppLost, Coverage, CodeOrphaned, Unchanged,
        ApplySetup,
    ];
}

public sealed record ScopeWizardPreview(
    /// Verified project entry file.
    string Entry,
    /// Native diff the apply button will commit & push; null when the wizard edits failed.
    string? Diff,
    IReadOnlyList<string> Missing,
    /// Set when the wizard edits failed; Diff is then null and the remaining fields do not apply.
    string? Error,
    string? ClonePath,
    string? Branch,
    string? BaseCommit,
    IReadOnlyList<ScopeApplyBlocker> Blockers,
    /// The precheck's actionable outcome for the base snapshot.
    ScopeEditOutcome Outcome,
    /// The localisation key of a wizard-edit error.
    string? ErrorCode,
    IReadOnlyDictionary<string, object?>? ErrorParams,
    string? Manifest,
    string? ScopesFile,
    string? CommitNote = null,
    string? CommitTitle = null,
    IReadOnlyList<string>? Produced = null,
    ScopeWizardPreviewReads? Reads = null,
    /// Active scopes the wizard intends to remove — counted into the code-loss question.
    IReadOnlyList<string>? Removed = null,
    /// Deletion-loss questions from the edit; every one must be answered on the repo.
    IReadOnlyList<ScopeWizardLossQuestion>? Losses = null,
    /// Questions about application steps dropped by app selection.
    IReadOnlyList<ScopeAppWizardStepQuestion>? Steps = null)
{
    /// Applicable only when the wizard edits succeeded and nothing blocks.
    public bool CanApply => Diff is not null && Blockers.Count == 0;
};

public sealed record ScopeWizardImport(
    /// Entry-relative file whose Import statement references go unclassified.
    string File,
    /// 1-based line of the statement.
    int Line,
    /// The quoted specifier the registration step would unmap.
    string Specifier);

public sealed record ScopeWizardPreviewReads(
    /// Module folders to offer as scope candidates, ready for the client.
    IReadOnlyList<ScopeWizardReadCandidate> Candidates,
    /// Context lines shown without size estimates.
    IReadOnlyList<ScopeText> CandidatesUnmeasured);
