using System.Text;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Paketten okunmus tek bir fikstur: turu, dosya adi, varsa baseline referansi ve icerigi.
/// </summary>
public sealed record ProbeFixtureContent(
    string Kind,
    string FileName,
    string? BaselineRef,
    byte[] Content)
{
    /// <summary>Fiksturun kimligi — olusturulurken icerikten hesaplanan hash.</summary>
    public string Id { get; } = ProbeFixtureHash.Of(Content);
}

/// <summary>
/// Paketle gelen bir senaryo ve fiksturleri.
/// </summary>
public sealed record ProbeScenarioContent(
    string ScenarioId,
    IReadOnlyList<ProbeFixtureContent> Fixtures)
{
    /// <summary>
    /// Surum kimligi — senaryo id'si ve ture gore sirali fikstur kimliklerinden hesaplanan hash.
    /// </summary>
    public string VersionId { get; } = ProbeFixtureHash.Of(Encoding.UTF8.GetBytes(
        ScenarioId + "\n" + string.Concat(Fixtures.OrderBy(f => f.Kind, StringComparer.Ordinal)
            .Select(f => f.Kind + ":" + f.Id + "\n"))));
}
