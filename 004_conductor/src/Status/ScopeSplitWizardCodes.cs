/*
 * Holds the reason code strings that the split wizard returns to its caller. Each is a dotted
 * value starting with "scope.wizard.", grouped under the comments by kind of outcome. All lists
 * all 25 codes once each, in declaration order, so a new constant must also be added there to
 * appear in it.
 */
namespace PriroTec.Conductor.Status;

/// <summary>Split sihirbazinin CAGIRANA donutlendiren reason kodlari.</summary>
public static class ScopeSplitWizardCodes
{
    // cozemedi
    public const string RootArea = "scope.wizard.root.area";
    public const string RootRecords = "scope.wizard.root.records";
    /// <summary>
    /// The string values, not the constant names, are what callers receive. Renaming a constant
    /// keeps its value, but changing a value changes the code callers see.
    /// </summary>
    public const string RootAppPaths = "scope.wizard.root.paths";
    public const string RootUnmeasured = "scope.wizard.root.unmeasured";
    public const string ReadGraph = "scope.wizard.read.proven.graph";
    public const string ReadCode = "scope.wizard.read.proven.code";
    public const string ReadInert = "scope.wizard.read.inert";
    public const string ReadUnproven = "scope.wizard.read.unproven";
    public const string ReadUnmeasured = "scope.wizard.read.unmeasured";
    public const string StepBroken = "scope.wizard.step.broken";
    public const string StepMissing = "scope.wizard.step.missing";
    public const string StepLast = "scope.wizard.step.last";
    public const string StepReporter = "scope.wizard.step.reporter";
    /// <summary>
    /// LegacyKey closes the first group and comes right before UsesUnshared in All.
    /// </summary>
    public const string LegacyKey = "scope.wizard.legacy.key";

    // reddedildi
    public const string UsesUnshared = "scope.wizard.uses.unshared";
    public const string UsesInvalid = "scope.wizard.uses.invalid";
    public const string DropInvalid = "scope.wizard.drop.invalid";
    public const string Unregistered = "scope.wizard.unregistered";

    // eksik/blocked
    public const string Unanswered = "scope.wizard.unanswered";
    public const string Blocked = "scope.wizard.blocked";

    // gecersiz yanit govdesi
    public const string Unknown = "scope.wizard.answer.unknown";
    /// <summary>
    /// RootInvalid belongs to the invalid answer body group, even though its value shares the root
    /// segment with the first group's codes.
    /// </summary>
    public const string RootInvalid = "scope.wizard.root.invalid";

    // sahipsiz dugum
    public const string UnownedNarrowed = "scope.wizard.unowned.narrowed";
    public const string UnownedMaterialized = "scope.wizard.unowned.materialized";
    /// <summary>
    /// UnownedFile is the last entry in All. A constant left out of that list would still compile
    /// but would not be listed.
    /// </summary>
    public const string UnownedFile = "scope.wizard.unowned.file";

    // Tum kodlar, tanim sirasiyla.
    public static readonly IReadOnlyList<string> All =
    [
        RootArea, RootRecords, RootAppPaths, RootUnmeasured,
        ReadGraph, ReadCode, ReadInert, ReadUnproven, ReadUnmeasured,
        StepBroken, StepMissing, StepLast, StepReporter, LegacyKey,
        UsesUnshared, UsesInvalid, DropInvalid, Unregistered,
        Unanswered, Blocked, Unknown, RootInvalid,
        UnownedNarrowed, UnownedMaterialized, UnownedFile,
    ];
}
