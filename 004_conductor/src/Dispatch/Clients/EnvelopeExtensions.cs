using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using System.Net.Http.Json;
using System.Text.Json;

namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>
/// Extensoes de leitura e desenvelopamento das envelopas Conductor-Chat.
/// </summary>
internal static class EnvelopeExtensions
{
    private const int MaxBodyChars = 500;

    /// <summary>
    /// Executa um GET e desenvelopa a resposta.
    /// </summary>
    /// <typeparam name="T">Tipo do resultado.</typeparam>
    /// <param name="http">Cliente HTTP.</param>
    /// <param name="requestUri">URI do servico.</param>
    /// <param name="json">Opcoes JSON.</param>
    /// <param name="context">Contexto diagnostico.</param>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <returns>Resultado desenvelopado.</returns>
    public static async Task<T> GetEnvelopeAsync<T>(
        this HttpClient http,
        string requestUri,
        JsonSerializerOptions json,
        string context,
        CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await SendAsync(
            http,
            () => http.GetAsync(requestUri, cancellationToken),
            context,
            cancellationToken);

        return await ReadEnvelopeAsync<T>(
            response,
            json,
            context,
            cancellationToken);
    }

    /// <summary>
    /// Executa um POST e desenvelopa a resposta.
    /// </summary>
    /// <typeparam name="TBody">Tipo do corpo.</typeparam>
    /// <typeparam name="T">Tipo do resultado.</typeparam>
    /// <param name="http">Cliente HTTP.</param>
    /// <param name="requestUri">URI do servico.</param>
    /// <param name="body">Corpo JSON.</param>
    /// <param name="json">Opcoes JSON.</param>
    /// <param name="context">Contexto diagnostico.</param>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <returns>Resultado desenvelopado.</returns>
    public static async Task<T> PostEnvelopeAsync<TBody, T>(
        this HttpClient http,
        string requestUri,
        TBody body,
        JsonSerializerOptions json,
        string context,
        CancellationToken cancellationToken)
    {
        using JsonContent content = JsonContent.Create(body, options: json);
        using HttpResponseMessage response = await SendAsync(
            http,
            () => http.PostAsync(requestUri, content, cancellationToken),
            context,
            cancellationToken);

        return await ReadEnvelopeAsync<T>(
            response,
            json,
            context,
            cancellationToken);
    }

    /// <summary>
    /// Converte o cancelamento por timeout interno do <see cref="HttpClient"/>
    /// numa falha de upstream. O cancelamento do solicitante original propaga.
    /// </summary>
    /// <param name="http">Cliente HTTP.</param>
    /// <param name="context">Contexto diagnostico.</param>
    /// <param name="send">Envio da requisicao.</param>
    /// <param name="cancellationToken">Token do solicitante.</param>
    /// <returns>Resposta HTTP.</returns>
    private static async Task<HttpResponseMessage> SendAsync(
        HttpClient http,
        Func<Task<HttpResponseMessage>> send,
        string context,
        CancellationToken cancellationToken)
    {
        try
        {
            return await send();
        }
        catch (OperationCanceledException ex) when (
            !cancellationToken.IsCancellationRequested)
        {
            throw TimedOut(http, context, ex);
        }
    }

    /// <summary>
    /// Monta a excecao de falha de upstream para o cancelamento por timeout
    /// interno do cliente HTTP.
    /// </summary>
    /// <param name="http">Cliente HTTP.</param>
    /// <param name="context">Contexto diagnostico.</param>
    /// <param name="ex">Cancelamento original do cliente.</param>
    /// <returns>Excecao de falha de upstream por timeout.</returns>
    private static ConductorException TimedOut(
        HttpClient http,
        string context,
        OperationCanceledException ex)
    {
        GatewayResponseVerdict verdict = GatewayResponseClassifier.Of(
            ex,
            timedOut: true);

        string limit = http.Timeout == Timeout.InfiniteTimeSpan
            ? string.Empty
            : ConductorMessages.Text(
                "dispatch.http.timeout#part.limit",
                ("seconds", http.Timeout.TotalSeconds.ToString("0.#")));

        return new ConductorException(
            "upstream.request.failed",
            ConductorErrorKind.Upstream,
            ConductorMessages.Text(
                "dispatch.http.timeout",
                ("context", context),
                ("verdict", verdict.Message),
                ("limit", limit)),
            ex)
        {
            Extensions = new Dictionary<string, object?>
            {
                ["gatewayResponse"] = verdict.Code,
                ["gatewaySnippet"] = null,
            },
        };
    }

    /// <summary>
    /// Le a resposta, classifica as falhas e desenvelopa o resultado tipado.
    /// </summary>
    /// <typeparam name="T">Tipo da carga.</typeparam>
    /// <param name="response">Resposta HTTP.</param>
    /// <param name="json">Opcoes JSON.</param>
    /// <param name="context">Contexto diagnostico.</param>
    /// <param name="cancellationToken">Token.</param>
    /// <returns>Carga desenvelopada.</returns>
    private static async Task<T> ReadEnvelopeAsync<T>(
        HttpResponseMessage response,
        JsonSerializerOptions json,
        string context,
        CancellationToken cancellationToken)
    {
        string text = await response.Content.ReadAsStringAsync(
            cancellationToken);

        ServiceResponseEnvelope<T>? envelope = TryParse<T>(text, json);
        int status = (int)response.StatusCode;
        bool looksEnvelope = GatewayResponseClassifier.LooksLikeEnvelope(text);

        if (!response.IsSuccessStatusCode)
        {
            GatewayResponseVerdict verdict = Classify(response, text, looksEnvelope);

            string message = envelope?.Message
                is string envelopeMessage
                    ? ConductorMessages.Text(
                        "dispatch.http.failed#status",
                        ("context", context),
                        ("status", status),
                        ("detail", envelopeMessage))
                    : verdict.Class is not (GatewayResponseClass.NotFound
                        or GatewayResponseClass.HttpError)
                        ? ConductorMessages.Text(
                            "dispatch.http.failed#status",
                            ("context", context),
                            ("status", status),
                            ("detail", string.IsNullOrWhiteSpace(text)
                                ? response.ReasonPhrase
                                : Trim(text)))
                        : ConductorMessages.Text(
                            "dispatch.http.failed",
                            ("context", context),
                            ("detail", verdict.Message));

            throw Failed(message, status, envelope?.Code, verdict);
        }

        if (!looksEnvelope && !string.IsNullOrWhiteSpace(text))
        {
            GatewayResponseVerdict verdict = Classify(
                response,
                text,
                envelopeParsed: false);

            throw Failed(
                ConductorMessages.Text(
                    "dispatch.http.failed",
                    ("context", context),
                    ("detail", verdict.Message)),
                status,
                null,
                verdict);
        }

        return Unwrap(envelope, context);
    }

    /// <summary>
    /// Classifica a resposta do gateway contra a envelopa esperada.
    /// </summary>
    /// <param name="response">Resposta HTTP.</param>
    /// <param name="text">Corpo lido.</param>
    /// <param name="envelopeParsed">Indica envelopa decodificavel.</param>
    /// <returns>Veredicto da resposta.</returns>
    private static GatewayResponseVerdict Classify(
        HttpResponseMessage response,
        string text,
        bool envelopeParsed)
    {
        return GatewayResponseClassifier.Response(
            (int)response.StatusCode,
            response.Content.Headers.ContentType?.MediaType,
            text,
            envelopeParsed,
            response.IsSuccessStatusCode);
    }

    /// <summary>
    /// Monta a falha de contrato com rastro completo e o enquadramento do
    /// veredicto ao qual o motivo pertence.
    /// </summary>
    /// <param name="message">Resumo ao chamador.</param>
    /// <param name="status">Status HTTP.</param>
    /// <param name="upstreamCode">Codigo remoto.</param>
    /// <param name="verdict">Veredicto que motivou a falha.</param>
    /// <returns>Excecao de upstream com rastro.</returns>
    private static ConductorException Failed(
        string message,
        int status,
        string? upstreamCode,
        GatewayResponseVerdict verdict)
    {
        return new ConductorException(
            "upstream.response.failed",
            ConductorErrorKind.Upstream,
            message)
        {
            UpstreamStatus = status,
            UpstreamCode = upstreamCode,
            Extensions = new Dictionary<string, object?>
            {
                ["gatewayResponse"] = verdict.Code,
                ["gatewaySnippet"] = verdict.Params?.GetValueOrDefault("snippet"),
            },
        };
    }

    /// <summary>
    /// Extrai a carga de uma envelopa.
    /// </summary>
    /// <typeparam name="T">Tipo da carga.</typeparam>
    /// <param name="envelope">Envelopa.</param>
    /// <param name="context">Contexto diagnostico.</param>
    /// <returns>Carga tipada.</returns>
    public static T Unwrap<T>(
        this ServiceResponseEnvelope<T>? envelope,
        string context)
    {
        if (envelope is null)
        {
            throw ConductorException.Upstream(
                "upstream.response.empty",
                ConductorMessages.Text(
                    "dispatch.http.envelope.empty",
                    ("context", context)));
        }

        if (!envelope.Succeeded || envelope.Result is null)
        {
            throw ConductorException.Upstream(
                "upstream.response.failed",
                ConductorMessages.Text(
                    "dispatch.http.failed",
                    ("context", context),
                    ("detail",
                        envelope.Message ?? ConductorMessages.Text(
                            "dispatch.http.failed#part.message.none"))),
                upstreamCode: envelope.Code);
        }

        return envelope.Result;
    }

    /// <summary>
    /// Tenta ler um JSON como envelopa sem lancar excecao.
    /// </summary>
    /// <typeparam name="T">Tipo da carga.</typeparam>
    /// <param name="text">Texto.</param>
    /// <param name="json">Opcoes JSON.</param>
    /// <returns>Envelopa ou nula quando nao representa envelopa.</returns>
    private static ServiceResponseEnvelope<T>? TryParse<T>(
        string text,
        JsonSerializerOptions json)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ServiceResponseEnvelope<T>>(
                text,
                json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Limita corpos de erro ilegiveis.
    /// </summary>
    /// <param name="text">Texto.</param>
    /// <returns>Texto limitado.</returns>
    private static string Trim(string text) =>
        text.Length <= MaxBodyChars
            ? text
            : ConductorMessages.Text(
                "dispatch.http.body.trimmed",
                ("body", text[..MaxBodyChars]),
                ("count", text.Length - MaxBodyChars));
}
