/*
 * Sorts gateway calls into response classes, each with a localized message and, for some classes,
 * error parameters. Address runs before sending and rejects a base address that is not an absolute
 * http or https URI. Response runs once a reply is in and checks a fixed order: auth status, 404
 * without an envelope, HTML, a non-envelope body, failure, and then Ok. Of maps exceptions:
 * flagged cancellations become Timeout, HttpRequestException becomes Unreachable, and a
 * ConductorException whose Extensions hold a known code regains that class. LooksLikeEnvelope
 * separately tests whether text is a JSON object with a succeeded property.
 */
using System.Net.Http;

namespace PriroTec.Conductor.Dispatch.Clients;

using System.Text.Json;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

/// <summary>
/// Gateway adresini ve yanıtını sınıflandırır; api-base dışı bir adres ya da
/// zarf olmayan bir yanıt, geçerli bir zarf sanılıp sessizce delege edilmez.
/// </summary>
public static class GatewayResponseClassifier
{
    /// <summary>
    /// Of looks these codes up by value to find the class, so each code must stay unique. CodeOf
    /// throws KeyNotFoundException for any class missing from this table.
    /// </summary>
    private static readonly IReadOnlyDictionary<GatewayResponseClass, string> Codes =
        new Dictionary<GatewayResponseClass, string>
        {
            [GatewayResponseClass.Ok] = "gateway.response.ok",
            [GatewayResponseClass.NotHttp] = "gateway.response.not.http",
            [GatewayResponseClass.Unreachable] = "gateway.response.unreachable",
            [GatewayResponseClass.Timeout] = "gateway.response.timeout",
            [GatewayResponseClass.NotFound] = "gateway.response.not.found",
            [GatewayResponseClass.Html] = "gateway.response.html",
            [GatewayResponseClass.NotEnvelope] = "gateway.response.not.envelope",
            [GatewayResponseClass.Unauthorized] = "gateway.response.unauthorized",
            [GatewayResponseClass.HttpError] = "gateway.response.http.error",
        };

    // Sınıf ConductorException.Extensions üzerinden taşınır ve yanıt snippet'ı
    // oradan okunur; istisnanın metni ayrıştırılmaz.
    public const string ExtensionKey = "gatewayResponse";
    /// <summary>
    /// Of reads the snippet from this extension key, and only NotEnvelope parameters use it.
    /// </summary>
    public const string SnippetKey = "gatewaySnippet";
    /// <summary>
    /// Longer bodies are cut to this many characters and get "...", so a snippet is at most 123
    /// characters.
    /// </summary>
    private const int SnippetChars = 120;

    /// <summary>
    /// The hint is looked up again on every access.
    /// </summary>
    private static string ApiRootHint => ConductorMessages.Text("dispatch.gateway.hint.api.root");

    /// <summary>Sınıf -> gateway.response.* kod adı.</summary>
    public static string CodeOf(GatewayResponseClass cls) => Codes[cls];

    /// <summary>Taşıma girişiminden ÖNCE — adres geçerli bir HTTP taban URI'si değilse.</summary>
    public static GatewayResponseVerdict? Address(string apiBase)
    {
        // Null becomes empty and the value is trimmed. A relative path or a scheme such as ftp
        // fails this test.
        if (!Uri.TryCreate((apiBase ?? string.Empty).Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            // The message quotes the caller's untrimmed value and carries no parameters.
            return new GatewayResponseVerdict(
                GatewayResponseClass.NotHttp,
                ConductorMessages.Text(
                    "dispatch.gateway.response.not.http",
                    ("address", apiBase),
                    ("hint", ApiRootHint)));
        }
        // Null means the address passed, and the transport may go ahead.
        return null;
    }

    /// <summary>Yanıt alındıktan SONRA (parse'tan önce) — status + gövde + media type için.</summary>
    public static GatewayResponseVerdict Response(
        int status,
        string? mediaType,
        string body,
        bool envelopeParsed,
        bool success)
    {
        // Auth comes first, so a 401 or 403 is Unauthorized even when the body is HTML or a valid
        // envelope.
        if (status is 401 or 403)
        {
            return new GatewayResponseVerdict(
                GatewayResponseClass.Unauthorized,
                ConductorMessages.Text("dispatch.gateway.response.unauthorized", ("status", status)),
                ParamsOf(GatewayResponseClass.Unauthorized, status));
        }

        // A 404 that carries an envelope falls through, ending as HttpError when success is false
        // or as Ok when it is true.
        if (status == 404 && !envelopeParsed)
        {
            return new GatewayResponseVerdict(
                GatewayResponseClass.NotFound,
                ConductorMessages.Text("dispatch.gateway.response.not.found", ("hint", ApiRootHint)));
        }

        // This runs before the envelope check, so an HTML media type wins even when an envelope
        // was parsed.
        if (IsHtml(mediaType, body))
        {
            return new GatewayResponseVerdict(
                GatewayResponseClass.Html,
                ConductorMessages.Text(
                    "dispatch.gateway.response.html",
                    ("status", status),
                    ("hint", ApiRootHint)),
                ParamsOf(GatewayResponseClass.Html, status));
        }

        // A body that is empty or only whitespace skips this branch and lands in HttpError below.
        if (!envelopeParsed && !string.IsNullOrWhiteSpace(body))
        {
            // The same snippet goes into both the message and the parameters.
            var snippet = Snippet(body);
            return new GatewayResponseVerdict(
                GatewayResponseClass.NotEnvelope,
                ConductorMessages.Text(
                    "dispatch.gateway.response.not.envelope",
                    ("status", status),
                    ("snippet", snippet),
                    ("hint", ApiRootHint)),
                ParamsOf(GatewayResponseClass.NotEnvelope, status, snippet));
        }

        // Example: status 500 with a parsed envelope and success false ends here as HttpError.
        if (!success || !envelopeParsed)
        {
            return new GatewayResponseVerdict(
                GatewayResponseClass.HttpError,
                ConductorMessages.Text("dispatch.gateway.response.http.error", ("status", status)),
                ParamsOf(GatewayResponseClass.HttpError, status));
        }

        // Ok is reached only when an envelope was parsed and success is true.
        return new GatewayResponseVerdict(
            GatewayResponseClass.Ok,
            ConductorMessages.Text("dispatch.gateway.response.ok", ("status", status)),
            ParamsOf(GatewayResponseClass.Ok, status));
    }

    /// <summary>Hata parametreleri yalnızca yanıt sınıflarında (NotEnvelope, Ok, Html,
    /// Unauthorized, HttpError) üretilir; diğer sınıflarda null döner.</summary>
    private static IReadOnlyDictionary<string, object?>? ParamsOf(
        GatewayResponseClass cls,
        int? status,
        string? snippet = null)
        => cls switch
        {
            GatewayResponseClass.NotEnvelope => ErrorParams.Of(
                ("status", status),
                ("snippet", snippet)),
            GatewayResponseClass.Ok or GatewayResponseClass.Html
                or GatewayResponseClass.Unauthorized or GatewayResponseClass.HttpError
                => ErrorParams.Of(("status", status)),
            _ => null,
        };

    /// <summary>Taşıma/HTTP istisnasını sınıflandırır: zaman aşımı, erişilemeyen gateway
    /// ya da sınıfını Extensions'ta taşıyan bir <see cref="ConductorException"/>.</summary>
    public static GatewayResponseVerdict Of(Exception ex, bool timedOut = false)
    {
        // Both conditions must hold. An unflagged cancellation falls through to the final
        // HttpError with its own message.
        if (timedOut && ex is OperationCanceledException)
        {
            return new GatewayResponseVerdict(
                GatewayResponseClass.Timeout,
                ConductorMessages.Text("dispatch.gateway.response.timeout"));
        }

        if (ex is HttpRequestException http)
        {
            return new GatewayResponseVerdict(
                GatewayResponseClass.Unreachable,
                ConductorMessages.Text("dispatch.gateway.response.unreachable", ("error", http.Message)));
        }

        // If no code matches, FirstOrDefault yields a pair with a null Value, which the pattern
        // rejects, so unknown codes fall to HttpError.
        if (ex is ConductorException conductor
            && conductor.Extensions?.GetValueOrDefault(ExtensionKey) is string code
            && Codes.FirstOrDefault(c => c.Value == code) is { Value: not null } match)
        {
            // The exception's message and UpstreamStatus are reused, so the restored verdict looks
            // like the one Response would have built.
            return new GatewayResponseVerdict(
                match.Key,
                conductor.Message,
                ParamsOf(
                    match.Key,
                    conductor.UpstreamStatus,
                    conductor.Extensions?.GetValueOrDefault(SnippetKey) as string));
        }

        return new GatewayResponseVerdict(GatewayResponseClass.HttpError, ex.Message);
    }

    /// <summary>
    /// Any body whose first non-space character is '&lt;' counts, XML included. The body must not
    /// be null, because TrimStart is called on it.
    /// </summary>
    private static bool IsHtml(string? mediaType, string body) =>
        mediaType?.Contains("html", StringComparison.OrdinalIgnoreCase) == true
        || body.TrimStart().StartsWith('<');

    private static string Snippet(string body)
    {
        // Every kind of line ending becomes a space, so the snippet stays on one line.
        var oneLine = body.ReplaceLineEndings(" ").Trim();
        // Example: a 200-character body gives its first 120 characters plus "...".
        return oneLine.Length <= SnippetChars ? oneLine : oneLine[..SnippetChars] + "...";
    }

    /// <summary>
    /// The property name is matched in any case, so {"Succeeded":true} counts, while an array root
    /// or plain text does not.
    /// </summary>
    internal static bool LooksLikeEnvelope(string text)
    {
        try
        {
            // The using statement disposes the document, which holds pooled buffers.
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.EnumerateObject().Any(p => p.Name.Equals("succeeded", StringComparison.OrdinalIgnoreCase));
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught here and reported as false.
            return false;
        }
    }
}
