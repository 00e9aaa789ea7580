/*
 * Defines the data and string codes used to report how a change in scope affects build steps.
 * Steps are identified by ScopeStepRef keys and grouped per project in ScopeStepLoss lists. A
 * ScopeStepOutcome pairs those losses with an optional ScopeText about what could not be measured.
 * Each ScopeText carries a stable code from one of the code catalogs, named parameters and ready
 * text. Each catalog's All list gathers every one of its constants in one place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriroTec.Conductor.Dispatch.Builds;

namespace PriroTec.Conductor.Status;

public sealed record ScopeStepRef(int Index, string Kind, string Target, string Name)
{
    /// <summary>
    /// The key leaves out Name, so two refs that differ only in Name share a key. For example,
    /// Index 2, Kind "run" and Target "web" give "2:run:web".
    /// </summary>
    public string Key => $"{Index}:{Kind}:{Target}";
}

public sealed record ScopeStepLoss(string Project, IReadOnlyList<string> Steps);

/// <summary>
/// UnmeasuredText may be null when everything was measured; Lost holds the steps lost, grouped by
/// project.
/// </summary>
public sealed record ScopeStepOutcome(IReadOnlyList<ScopeStepLoss> Lost, ScopeText UnmeasuredText)
{
    /// <summary>
    /// The null-conditional passes a null UnmeasuredText through as a null string rather than
    /// throwing.
    /// </summary>
    public string Unmeasured => UnmeasuredText?.Text;
}

/// <summary>
/// Code names the message independently of its wording, while Params holds the values the Text was
/// built from.
/// </summary>
public sealed record ScopeText(string Code, IReadOnlyDictionary<string, object> Params, string Text)
{
    /// <summary>
    /// Parameter keys are matched ordinally, so "Path" and "path" stay distinct. A repeated key
    /// makes ToDictionary throw ArgumentException. No parameters yield an empty dictionary, not
    /// null.
    /// </summary>
    public static ScopeText Of(string code, string text,
        params (string Key, object Value)[] parameters)
        => new(code, parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal), text);
}

public static class ScopeTextCodes
{
    public const string TodoUnowned = "scope.todo.unowned";
    public const string TodoUnregistered = "scope.todo.unregistered";
    public const string TodoPlanless = "scope.todo.planless";
    public const string TodoAreaMapMissing = "scope.todo.area.map.missing";
    public const string TodoAreaRegistryMissing = "scope.todo.area.registry.missing";
    public const string TodoAreaSharedAmbiguous = "scope.todo.area.shared.ambiguous";
    public const string TodoAreaModuleScopes = "scope.todo.area.module.scopes";
    public const string TodoAreaUsesShadowed = "scope.todo.area.uses.shadowed";
    public const string InfoAreasUnmeasured = "scope.info.areas.unmeasured";
    public const string InfoAppUnresolved = "scope.info.app.unresolved";
    public const string InfoAppUnresolvedLegacy = "scope.info.app.unresolved.legacy";
    public const string OfferWide = "scope.offer.wide";
    public const string OfferAreaSteps = "scope.offer.area.steps";
    public const string WizardUnmeasured = "scope.wizard.unmeasured";
    public const string WizardDefaultQuestion = "scope.wizard.default.question";

    /// <summary>
    /// The list order differs from the declaration order above, so don't rely on index positions
    /// matching the fields.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        TodoUnowned, TodoUnregistered, TodoPlanless, OfferWide, OfferAreaSteps,
        TodoAreaMapMissing, TodoAreaRegistryMissing, TodoAreaSharedAmbiguous,
        TodoAreaModuleScopes, TodoAreaUsesShadowed, InfoAreasUnmeasured, InfoAppUnresolved, InfoAppUnresolvedLegacy,
        WizardUnmeasured, WizardDefaultQuestion,
    };
}

/// <summary>
/// These codes name conditions that stop a scope edit from being applied, such as the clone being
/// missing, dirty or unreadable, the branch being unset or not main, or a step being unmeasured.
/// </summary>
public static class ScopeApplyBlockerCodes
{
    public const string CloneMissing = "scope.apply.clone.missing";
    public const string BranchUnset = "scope.apply.branch.unset";
    public const string BranchNotMain = "scope.apply.branch.not.main";
    public const string CloneDirty = "scope.apply.clone.dirty";
    public const string CloneUnreadable = "scope.apply.clone.unreadable";
    public const string EditNotFound = "scope.apply.edit.not.found";
    public const string ManifestUnreadable = "scope.apply.manifest.unreadable";
    public const string StepUnmeasured = "scope.apply.step.unmeasured";

    public static readonly IReadOnlyList<string> All = new[]
    {
        CloneMissing, BranchUnset, BranchNotMain, CloneDirty, CloneUnreadable,
        EditNotFound, ManifestUnreadable, StepUnmeasured,
    };
}

/// <summary>
/// These codes give the reason a manifest edit was refused or failed.
/// </summary>
public static class ScopeEditReasonCodes
{
    public const string FieldSingle = "scope.edit.field.single";
    public const string FieldOption = "scope.edit.field.option";
    public const string FieldPath = "scope.edit.field.path";
    public const string ManifestInvalid = "scope.edit.manifest.invalid";
    public const string Failed = "scope.edit.failed";

    public static readonly IReadOnlyList<string> All = new[]
    {
        FieldSingle, FieldOption, FieldPath, ManifestInvalid, Failed,
    };
}

/// <summary>
/// These codes describe outcome states in which affected steps, split trees, coverage or step
/// graphs could not be fully measured or read.
/// </summary>
public static class ScopeOutcomeCodes
{
    public const string ApplyNoBuild = "scope.outcome.apply.nobuild";
    public const string AffectedUnmeasured = "scope.outcome.affected.unmeasured";
    public const string SplitTreeUnmeasured = "scope.outcome.split.tree.unmeasured";
    public const string SplitCoverageUnmeasured = "scope.outcome.split.coverage.unmeasured";
    public const string SplitCoverageGap = "scope.outcome.split.coverage.gap";
    public const string StepTreeUnmeasured = "scope.outcome.step.tree.unmeasured";
    public const string StepGraphsUnreadable = "scope.outcome.step.graphs.unreadable";
    public const string StepRecordUnplanned = "scope.outcome.step.record.unplanned";
    public const string StepGraphsIncomplete = "scope.outcome.step.graphs.incomplete";

    public static readonly IReadOnlyList<string> All = new[]
    {
        ApplyNoBuild, AffectedUnmeasured, SplitTreeUnmeasured, SplitCoverageUnmeasured,
        SplitCoverageGap, StepTreeUnmeasured, StepGraphsUnreadable, StepRecordUnplanned,
        StepGraphsIncomplete,
    };
}

/// <summary>
/// Helpers for wizard areas: tells whether a path names an npm package manifest.
/// </summary>
public static class ScopeWizardAreas
{
    /// <summary>
    /// The file name is compared without regard to case, so "PACKAGE.JSON" also counts as a package
    /// manifest. Only the final name is checked, not the directory part.
    /// </summary>
    internal static bool IsPackage(string path)
        => BuildStepGraph.FileName(path).Equals("package.json", StringComparison.OrdinalIgnoreCase);
}
