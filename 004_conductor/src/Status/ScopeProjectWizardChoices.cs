/*
 * Immutable records that hold a wizard's answers: unowned paths to materialize, code directories
 * with optional area and gate, app setups, shared-area flags, root-file declarations and keys to
 * remove.
 */
using System.Collections.Generic;

namespace PriroTec.Conductor.Status;

public sealed record ScopeProjectWizardUnownedChoice(string Path, bool Materialize);

public sealed record ScopeProjectWizardCodeDirChoice(
    string Path,
    string? Area = null,
    string? Gate = null)
{
    /// <summary>
    /// Preset gate text for a code directory; the Gate property stays null unless a caller sets it.
    /// </summary>
    public const string DefaultGate = "otomatik kapi yok, bilerek: sahipsiz kod dizini (proje sihirbazi)";
}

public sealed record ScopeProjectWizardSetupChoice(
    string App,
    IReadOnlyList<ScopeAppWizardRootChoice>? Roots = null,
    IReadOnlyList<ScopeAppWizardStepChoice>? Steps = null);

public sealed record ScopeProjectWizardSharedChoice(
    string Area,
    bool Shared,
    string? Label = null,
    string? About = null);

public sealed record ScopeProjectWizardRootFilesChoice(
    bool Declare,
    string? Gate = null)
{
    public const string DefaultGate = "otomatik kapi yok: repo koku dosyasi (proje sihirbazi)";
    public const string DirectoryDefaultGate = "otomatik kapi yok: repo koku dizini (proje sihirbazi)";

    /// <summary>
    /// Picks the directory or the file text, so true returns DirectoryDefaultGate.
    /// </summary>
    public static string DefaultGateFor(bool isDirectory) =>
        isDirectory ? DirectoryDefaultGate : DefaultGate;

    /// <summary>
    /// True only when the text equals one of the two defaults. Null or any custom text gives false.
    /// </summary>
    public static bool IsDefaultGate(string? gate) =>
        gate == DefaultGate || gate == DirectoryDefaultGate;
}

public sealed record ScopeProjectWizardRemoveChoice(string Key, bool Remove);
