using System.Text.Json.Serialization;
using System.Threading;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Errors;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Settings;

/// <summary>
/// Alanın yuvası HTTP yüzü.
/// Okumak okumaktır; yazmak retired'dır.
/// Eski POST artık sessizce eski anlamını taşımaz:
/// kayıt değişmeden konuşurlu hata döner.
/// </summary>
public static class LaneAreaEndpoints
{
    public const string RetiredCode = "lane.area.write.retired";

    public static IResult Get(string project, string key, string? scope, string? role,
        ILaneSeatStore lanes)
    {
        var slug = Required(project);
        var selector = LaneAreaSeats.SelectorOf(key, scope);
        return Results.Ok(LaneAreaSeats.Read(slug, selector, lanes.Load().Seats, role));
    }

    /// <summary>
    /// Projenin alanlarının yuva görünümü; proje manifestleri ve alan kaydı okunarak kurulur.
    /// </summary>
    public static async Task<IResult> GetProject(string project, ILaneSeatStore lanes,
        AppCheckoutResolver apps, CodeAreaRegistryReader codeAreas, CancellationToken ct)
    {
        var slug = Required(project);
        var clones = await apps.ReadProjectManifestsAsync(slug, ct);
        var scopes = await codeAreas.ReadAsync(slug, ct);
        return Results.Ok(LaneAreaSeats.ReadProject(slug, clones, scopes, lanes.Load().Seats));
    }

    /// <summary>
    /// Yuvanın alan listesine artık yazma yüzü yok; çağrı kayıt değişmeden reddedilir.
    /// </summary>
    public static IResult Retired(string project, string lane) => throw ConductorException.Rejected(
        RetiredCode,
        $"'{project}/{lane}' yuvasinin alan listesi elle yazilmaz; {LaneSeatIdentity.OnDemandPath}. Kayit degismedi.");

    private static string Required(string project)
        => !string.IsNullOrWhiteSpace(project)
            ? project.Trim()
            : throw ConductorException.Rejected("lane.project.required", "proje zorunlu.");
}

/// <summary>Bir yuvanın, bu projedeki tek alanına göstermesi gereken kapağı.</summary>
/// <param name="Lane">Yuva adı.</param>
/// <param name="Role">Rol adı; role bağlanmamışsa null.</param>
/// <param name="Enabled">Başlayabilir mi.</param>
/// <param name="Areas">Yuvanın alanları; yoksa null.</param>
/// <param name="Carried">Kimlikte geldi mi.</param>
/// <param name="Covering">Onu örten alan, örtmüyorsa null.</param>
/// <param name="Via">Nasıl seçildiği.</param>
public sealed record LaneAreaSeatRow(string Lane, string? Role, bool Enabled,
    IReadOnlyList<string>? Areas, bool Carried, string? Covering, string? Via);

/// <summary>
/// Başka alana ait bir kayda verilecek önerme, yazıldı denmez.
/// </summary>
public sealed record LaneAreaSeatProposalView(string Lane, string Role, string Area,
    string Existing);

/// <summary>
/// Bir alanın, proje kuralını bilen tek okumadaki yansıması.
/// </summary>
public sealed record LaneAreaSeatsView(string Project, string Area, string Scope,
    string Selector, bool Covered, IReadOnlyList<LaneAreaSeatRow> Lanes,
    LaneAreaSeatProposalView? Proposal);

/// <summary>Bir alanın neden açılıp sürülemediğinin okur görünümü.</summary>
/// <param name="Area">Görünen ad.</param>
/// <param name="Scope">Alanın kapsamı.</param>
/// <param name="State">Boşluğun durumu.</param>
/// <param name="ReasonText">Konuşur neden.</param>
public sealed record LaneProjectAreaGap(string Area, string Scope, string State,
    [property: JsonIgnore] CodedText ReasonText)
{
    public string Reason => ReasonText.Text;
    public string ReasonCode => ReasonText.Code;
    public System.Collections.Generic.IReadOnlyDictionary<string, object?> ReasonParams
        => ReasonText.Params;
}

/// <summary>Bir alan boşluğunun neden kodları.</summary>
public static class LaneProjectAreaGapCodes
{
    public const string RegistryUnmeasured = "lane.area.gap.registry.unmeasured";
    public const string Unregistered = "lane.area.gap.unregistered";
    public const string ScopesUnread = "lane.area.gap.scopes.unread";
    public const string ModularApp = "lane.area.gap.modular.app";
    public const string NoScope = "lane.area.gap.no.scope";
    public const string Coneless = "lane.area.gap.coneless";
    public const string SourceRegistryUnmeasured = "lane.areas.source.registry.unmeasured";

    public static readonly IReadOnlyList<string> All =
    [
        RegistryUnmeasured, Unregistered, ScopesUnread, ModularApp, NoScope, Coneless
    ];
}
