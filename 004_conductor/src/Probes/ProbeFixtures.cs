namespace PriroTec.Conductor.Probes;

/// <summary>
/// Fiksturun yanitta donen goruntu satiri: icerik hash'i kimligi, turu, varsa baseline
/// referansi, dosya adi, boyutu ve kayit zamani.
/// </summary>
public sealed record ProbeFixtureView(
    string Id,
    string Kind,
    string? BaselineRef,
    string FileName,
    long Size,
    DateTimeOffset CreatedAt);

/// <summary>Bilinen fikstur turleri.</summary>
public static class ProbeFixtureKinds
{
    /// <summary>Senaryo dosyasi.</summary>
    public const string Scenario = "scenario";

    /// <summary>Puan kriteri dosyasi.</summary>
    public const string Criteria = "criteria";

    /// <summary>Izlenen kod tabani; baseline referansi zorunludur.</summary>
    public const string Codebase = "codebase";

    /// <summary>Tum turler.</summary>
    public static readonly IReadOnlyList<string> All = [Scenario, Criteria, Codebase];
}
