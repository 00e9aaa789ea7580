namespace PriroTec.Conductor.Dispatch;

using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;

/// <summary>claude.exe çözümü — ÇIKIŞ CONTRAKTI.
/// Bu değer AiConductor.exe'nin spawn edeceği exe'yi taşır. <c>Resolved</c>
/// true iken <c>ExePath</c> çözülen yoldur. <c>Resolved</c> false iken
/// <c>Failure</c> niye oluştuğunu taşır;
/// tüketici boş exe adıyla spawn'a düşmek zorunda kalmaz, erken döner.
/// <para>
/// <c>Origin</c> neye dayanıp çözüldüğünü söyler: ayarlı sabit yol mu, kararlı
/// yol mu, version kökü taraması mı. <c>Source</c> aynı bilgiyi kod olarak taşır.
/// </para></summary>
public sealed record ClaudePathResolution(
    string? ExePath,
    string? Version,
    string? Failure,
    string? Origin = null,
    string? Source = null)
{
    /// <summary>Çözülemediyse kodlu hata.</summary>
    public CodedError? FailureCoded { get; init; }

    public bool Resolved => ExePath is not null;

    internal static ClaudePathResolution Failed(string failure, CodedError coded) =>
        new(ExePath: null, Version: null, Failure: failure) { FailureCoded = coded };
}

/// <summary>claude.exe çözümünün hata kodları ve bu kodların taşıdığı alan adları.</summary>
public static class ClaudeExeFailureCodes
{
    public const string ConfiguredMissing = "claude.exe.configured.missing";
    public const string RootMissing = "claude.exe.root.missing";
    public const string VersionNone = "claude.exe.version.none";
    public const string ExeMissing = "claude.exe.missing";

    public static readonly IReadOnlyList<string> All =
    [
        ConfiguredMissing, RootMissing, VersionNone, ExeMissing,
    ];

    public static readonly IReadOnlyList<string> Union =
    [
        "path", "root", "dir", "stable",
    ];
}

/// <summary>Çözülen exe'nin hangi kaynaktan geldiğini söyleyen kodlar.</summary>
public static class ClaudeExeSources
{
    public const string MachineSetting = "machine-setting";
    public const string Config = "config";
    public const string StablePath = "stable-path";
    public const string VersionScan = "version-scan";

    public static string Of(SettingSource source) =>
        source == SettingSource.Settings ? MachineSetting : Config;
}
