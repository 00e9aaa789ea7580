namespace PriroTec.Conductor.Status;

/// <summary>
/// A menu pick for a root folder, identified by <see cref="Key"/>.
/// </summary>
public sealed record ScopeAppWizardRootChoice(string Key, string Root);

/// <summary>
/// The answer given for a recorded folder: the prompt's <see cref="Key"/>, the chosen
/// <see cref="Path"/> (which may be <see langword="null"/>) and whether to <see cref="Keep"/>
/// the recorded value.
/// </summary>
public sealed record ScopeAppWizardReadChoice(string Key, string? Path, bool Keep);

/// <summary>
/// One step of the wizard: its key, kind, target and script, whether it is accepted, and an
/// optional reporter and host.
/// </summary>
public sealed record ScopeAppWizardStepChoice(
    string Key,
    string Kind,
    string Target,
    string Script,
    bool Accept,
    string? Reporter = null,
    string? Host = null);

/// <summary>
/// A scope's chosen default area.
/// </summary>
public sealed record ScopeAppWizardDefaultChoice(string Scope, string Area);

/// <summary>
/// An action on an area.
/// </summary>
public sealed record ScopeAppWizardUseChoice(string Area, string Action);
