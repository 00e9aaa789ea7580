using System.Collections.Generic;
using PriroTec.Conductor.Dispatch.Builds;

namespace PriroTec.Conductor.Status;

public sealed record ScopeProjectWizardRootFiles(
    IReadOnlyList<WorktreeScopeOutsidePath> Undeclared,
    IReadOnlyList<WorktreeScopeOutsidePath> Declared,
    ScopeText Why,
    IReadOnlyList<ScopeProjectWizardCodeDir> Code)
{
    public static readonly ScopeProjectWizardRootFiles Empty =
        new([], [], null, []);
}

// One candidate code tree beside the package root of a scopePackage project,
// with the gate that settles it, so the operator chooses on evidence rather
// than on a path list.
public sealed record ScopeProjectWizardCodeDir(string Path, bool IsDirectory,
    int Creates, string GateImposed);

// One unowned code directory, carrying what the wizard needs to settle it:
// the earliest reserved path under it (its gate), whether that path
// materializes, and the reason it stays behind otherwise.
public sealed record ScopeProjectWizardUnownedDir(string Path, string Gate,
    bool Materialize, ScopeText Note);

// A working-changes entry naming a StatusEntry.Key, carrying the reason it
// stays behind on its working-changes step otherwise.
public sealed record ScopeProjectWizardUnregistered(string Key, ScopeText Reason);

// The decisions settling every fixable gap in one project scope: one optional
// slice per gap kind, each accepted or declined on its own. A
// null slice leaves its gap untouched; a non-null empty list declines that gap
// in full.
public sealed record ScopeProjectWizardRequest(
    string Project,
    IReadOnlyList<ScopeProjectWizardSharedChoice> Shared = null,
    ScopeProjectWizardRootFilesChoice RootFiles = null,
    IReadOnlyList<ScopeProjectWizardRemoveChoice> Unregistered = null,
    string BaseCommit = null, string CommitMessage = null,
    IReadOnlyList<ScopeProjectWizardSetupChoice> Setup = null,
    IReadOnlyList<ScopeWizardDropChoice> Drops = null,
    IReadOnlyList<ScopeProjectWizardCodeDirChoice> CodeDirs = null,
    IReadOnlyList<ScopeProjectWizardUnownedChoice> Unowned = null);
