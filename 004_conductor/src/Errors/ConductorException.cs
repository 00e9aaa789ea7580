using System.Collections.Generic;

namespace PriroTec.Conductor.Errors;

/// <summary>
/// Mevcut conductor hata sözleşmesinin (<c>{ code, kind }</c>) .NET karşılığı.
/// Beklenen semantik durumlar (doğrulama, bulunamadı, durum çatışması) için —
/// bunlarda yığın izi gürültü ve URL/tam yol sızıntısı demektir.
/// </summary>
public sealed class ConductorException : Exception
{
    public ConductorException(ConductorError error, Exception? inner = null)
        : this(error.Code, error.Kind, error.Message, inner)
    {
        Extensions = error.Extensions;
    }

    public ConductorException(string code, ConductorErrorKind kind, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
        Kind = kind;
    }

    public ConductorError Error => new(Code, Kind, Message) { Extensions = Extensions };

    public string Code { get; }

    public ConductorErrorKind Kind { get; }

    /// <summary>Upstream sınıfı hatalarda sağlayıcının HTTP durumu; bilinmiyorsa <c>null</c>.</summary>
    public int? UpstreamStatus { get; init; }

    public string? UpstreamCode { get; init; }

    /// <summary>Kodlu sebep: <c>"code: message"</c>.</summary>
    public string CodedMessage => Code + ": " + Message;

    /// <summary>Conductor hatalarında kodlu sebebi, diğer istisnalarda ham mesajı
    /// döndürür.</summary>
    public static string Describe(Exception ex)
        => ex is ConductorException typed ? typed.CodedMessage : ex.Message;

    /// <summary>
    /// Hataya eklenen bağlam değerleri; HTTP problem detayına
    /// (<see cref="ConductorExceptionHandler.ToProblem"/>) uzantı olarak yazılır.
    /// </summary>
    public IReadOnlyDictionary<string, object?>? Extensions { get; init; }

    public static ConductorException Rejected(string code, string message, Exception? inner = null,
        IReadOnlyDictionary<string, object?>? extensions = null)
        => new(code, ConductorErrorKind.Rejected, message, inner) { Extensions = extensions };

    public static ConductorException NotFound(string code, string message, Exception? inner = null,
        IReadOnlyDictionary<string, object?>? extensions = null)
        => new(code, ConductorErrorKind.NotFound, message, inner) { Extensions = extensions };

    public static ConductorException Conflict(string code, string message, Exception? inner = null,
        IReadOnlyDictionary<string, object?>? extensions = null)
        => new(code, ConductorErrorKind.Conflict, message, inner) { Extensions = extensions };

    public static ConductorException Instrument(string code, string message, Exception? inner = null,
        IReadOnlyDictionary<string, object?>? extensions = null)
        => new(code, ConductorErrorKind.Instrument, message, inner) { Extensions = extensions };

    public static ConductorException Upstream(string code, string message, int? upstreamStatus = null,
        string? upstreamCode = null, Exception? inner = null,
        IReadOnlyDictionary<string, object?>? extensions = null)
        => new(code, ConductorErrorKind.Upstream, message, inner)
        {
            UpstreamStatus = upstreamStatus,
            UpstreamCode = upstreamCode,
            Extensions = extensions,
        };
}
