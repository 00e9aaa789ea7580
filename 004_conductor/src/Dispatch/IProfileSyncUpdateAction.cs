using PriroTec.Conductor.Errors;
namespace PriroTec.Conductor.Dispatch;
/// <summary>profile-sync guncellemesinin sonucu: <c>updated</c> (yeni surum var, temiz guncellendi), <c>current</c> (zaten gencti) veya bir hata sonucu. <c>Before</c>/<c>After</c>/<c>Minimum</c> esik dalini kanitlamak icin tasinir.</summary>
public sealed record ProfileSyncUpdateResult(
    string Outcome,
    string Trigger,
    DateTimeOffset At,
    string? Before,
    string? After,
    string Minimum,
    string Summary,
    int? ExitCode,
    string Output)
{
    /// <summary>Islemin temiz bitip bitmedigi — guncellendi (<c>updated</c>) ya da zaten gencti (<c>current</c>).</summary>
    public bool Succeeded => Outcome is "updated" or "current";

    /// <summary><see cref="Facts"/>'ten hatanin ek alanlarina tasinan adlar.</summary>
    public static readonly IReadOnlyList<string> FactNames = ["command", "error", "timeoutSeconds", "evidence", "source"];

    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyDictionary<string, object?> Facts { get; init; } = new Dictionary<string, object?>();

    /// <summary>
    /// Basarisiz sonucu kodu, turu ve alanlariyla bir <see cref="ConductorException"/>'a cevirir;
    /// basarili sonuclar cevrilmez.
    /// </summary>
    public ConductorException ToException()
    {
        var (code, kind) = Outcome switch
        {
            "timeout" => ("profile.sync.update.timeout", ConductorErrorKind.Instrument),
            "unverified" => ("profile.sync.update.unverified", ConductorErrorKind.Instrument),
            "below-minimum" => ("profile.sync.update.below.minimum", ConductorErrorKind.Upstream),
            "failed" => ("profile.sync.update.failed", ConductorErrorKind.Instrument),
            "unmeasured" => ("profile.sync.update.unmeasured", ConductorErrorKind.Instrument),
            "before-unmeasured" => ("profile.sync.update.before.unmeasured", ConductorErrorKind.Instrument),
            "updated" or "current" => throw new InvalidOperationException($"'{Outcome}' basarili sonuc; hataya cevrilmez"),
            _ => ("profile.sync.update.outcome.unrecognized", ConductorErrorKind.Instrument),
        };
        var extensions = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["outcome"] = Outcome, ["before"] = Before, ["after"] = After, ["minimum"] = Minimum,
            ["exitCode"] = ExitCode, ["output"] = Output,
        };
        foreach (var name in FactNames) extensions.TryAdd(name, Facts.GetValueOrDefault(name));
        return new ConductorException(code, kind, $"profile-sync guncellemesi: {Summary}")
        {
            Extensions = extensions,
        };
    }
}
