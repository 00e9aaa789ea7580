using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// Code-area tanısındaki uyuşmazlık türlerinin kod listesi.
/// </summary>
public static class CodeAreaMismatchKinds
{
    public const string MapMissing = "haritada-yolu-yok";
    public const string RegistryMissing = "registry-de-yok";
    public const string SharedAmbiguous = "ortak-alan-belirsiz";
    public const string ModuleScopes = "modulde-coklu-scope";
    public const string UsesShadowed = "uses-girisi-golgeli";

    public static readonly IReadOnlyList<string> All =
    [
        MapMissing, RegistryMissing, SharedAmbiguous, ModuleScopes, UsesShadowed,
    ];
}

/// <summary>
/// Uyuşmazlığın düzeltileceği yer: sihirbaz ya da panel.
/// </summary>
public static class CodeAreaFixSites
{
    public const string Wizard = "sihirbaz";
    public const string Panel = "panel";

    public static string Describe(string site) => site == Wizard
        ? ConductorMessages.Text("worktree.area.fix.site#wizard")
        : ConductorMessages.Text("worktree.area.fix.site#record");
}

/// <summary>
/// Code-area tanısının bir uyuşmazlık kaydı; tür, kod ve metin birlikte taşınır.
/// </summary>
public sealed record CodeAreaMismatch(
    string Kind,
    string Code,
    string? Area,
    string? Scope,
    IReadOnlyList<string> Names,
    string FixSite,
    string Text)
{
    public string? Used { get; init; }

    /// <summary>Rapora düşen özne.</summary>
    public string Subject => Used is null
        ? Area is null ? Scope! : Scope is null ? Area : $"{Area}/{Scope}"
        : $"{Area}>{Used}";
}
