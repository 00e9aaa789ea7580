/*
 * Proxies every request under a fixed route prefix to the upstream HTTP client's base address and
 * streams the reply back, and adds a read endpoint for recorded observations. HandleAsync builds
 * the upstream URI and buffers any request body. Only for POST calls ending in the messages path
 * whose body carries no Content-Encoding, it passes the body through NormalizeMessagesBody before
 * copying headers and sending. RelayResponseAsync copies status and headers, then either records
 * an error body or streams the reply through CopyStreamingAsync. Two scanners watch those bytes
 * and decide whether a truncated stream is recorded or a plain-text tool call is logged. The
 * LocalAnthropicObservations store is shared by the read endpoint and all recorded failures.
 */
using System.Collections.Concurrent;
using PriroTec.Conductor.Configuration;
using Microsoft.Extensions.Options;
using System.Buffers;
using System.IO;
using System.Net.Http.Headers;
using System.Text.Json;
using PriroTec.AgentCli;
using System.Text.Json.Nodes;
using PriroTec.Conductor.Infrastructure.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>
/// Yerel saglayici yolunun Anthropic Messages proxy'si. Yol OLDUGU GIBI upstream'e gecer
/// (yerel {base}/v1/messages'a gider, /vN gibi bir on-ek eklenmez). v1/messages POST
/// govdesinde system-rolu mesajlar normalize edilir; yanit, model cikisi gelir gelmez
/// ISTEMCIYE akar. Basarisiz ve yarim kalan cagrilar gozlem halkasina kaydedilir.
/// </summary>
public static class LocalAnthropicProxy
{
    /// <summary>
    /// Name of the registered HttpClient; its BaseAddress must be set at registration, or
    /// HandleAsync answers 500 for every proxied call.
    /// </summary>
    public const string HttpClientName = "local-anthropic-upstream";
    public const string RoutePrefix = "/local-anthropic";
    private const string MessagesPath = "v1/messages";
    /// <summary>
    /// Literal route under the prefix; routing precedence lets this literal segment win over the
    /// catch-all, so a GET here is answered locally and never proxied.
    /// </summary>
    public const string ObservationsPath = RoutePrefix + "/observations";

    public static IEndpointRouteBuilder MapLocalAnthropicProxy(this IEndpointRouteBuilder app)
    {
        // Gozlem okuma ucu: normalize edilen isteklerin gozlemleri ve basarisiz upstream cagrilari.
        app.MapGet(ObservationsPath, (LocalAnthropicObservations store, DateTimeOffset? since) =>
            Results.Ok(new
            {
                observations = store.Snapshot(since),
                upstreamFailures = store.FailureSnapshot(since),
            }))
            // Salt-okunur tanilama ucu; bearer istemez.
            .AllowAnonymous();

        // Map without a method filter accepts every HTTP verb; the catch-all captures the rest of
        // the path, slashes included, into the rest parameter.
        app.Map(RoutePrefix + "/{**rest}", HandleAsync).AllowAnonymous();
        return app;
    }

    /// <summary>
    /// Host and framing headers are left for HttpClient to produce; Content-Type is dropped here
    /// because it is set on the content from the parsed value instead.
    /// </summary>
    private static readonly string[] SkippedRequestHeaders =
        ["Host", "Content-Length", "Content-Type", "Connection", "Transfer-Encoding", "Keep-Alive", "Upgrade"];

    /// <summary>
    /// Framing headers are not copied because the body is re-streamed and the server computes its
    /// own framing.
    /// </summary>
    private static readonly string[] SkippedResponseHeaders = ["Transfer-Encoding", "Content-Length"];

    internal static async Task HandleAsync(HttpContext ctx, IHttpClientFactory factory,
        ILoggerFactory logs, IOptions<ConductorOptions> options, LocalAnthropicObservations observations, string rest)
    {
        var log = logs.CreateLogger(typeof(LocalAnthropicProxy).FullName);
        var client = factory.CreateClient(HttpClientName);

        // Teshis dokum dizini runtime ayaridir (ClaudeLocal:NormalizerDumpDir); bos ise dokum yazilmaz.
        var normalizerDumpDir = options.Value.ClaudeLocal.NormalizerDumpDir;

        // Without a base address the relative target URI below cannot be resolved.
        if (client.BaseAddress is null)
        {
            ctx.Response.StatusCode = StatusCodes.Status500InternalServerError;
            await ctx.Response.WriteAsync(Messages.ConductorMessages.Text("dispatch.local.proxy.upstream.unconfigured"));
            return;
        }

        // A leading slash makes the URI root-relative, so a base address with path /api/ and rest
        // v1/messages with query ?x=1 resolves to the authority plus /v1/messages?x=1, and the
        // base path is dropped.
        var path = (rest ?? string.Empty).TrimStart('/');
        var target = new Uri(client.BaseAddress, $"/{path}{ctx.Request.QueryString}");
        using var upstream = new HttpRequestMessage(new HttpMethod(ctx.Request.Method), target);

        // Content-Length 0 with no Transfer-Encoding counts as no body, so such requests are sent
        // with no content.
        if (HasBody(ctx.Request))
        {
            using var buffer = new MemoryStream();
            // The whole body is buffered because normalization parses complete JSON and
            // ByteArrayContent needs the full array.
            await ctx.Request.Body.CopyToAsync(buffer, ctx.RequestAborted);
            var body = buffer.ToArray();

            // Sikistirilmis govde cozulmez; Content-Encoding tasiyan istek bayt bayt iletilir.
            var encoding = ctx.Request.Headers.ContentEncoding;
            var encoded = encoding.Count > 0;
            // Encoded bodies cannot be parsed as UTF-8 JSON, so for messages calls the skip is
            // only logged.
            if (encoded && IsMessagesCall(ctx.Request.Method, path))
            {
                log.LogWarning("local-anthropic: govde Content-Encoding ({Encoding}) tasiyor -- system-rolu normalizasyonu ATLANDI, istek bayt bayt iletiliyor. Kati chat template'li modelde 500 gorulurse sebep bu olabilir (T#855).",
                    string.Join(",", ctx.Request.Headers.ContentEncoding));
            }
            if (!encoded && IsMessagesCall(ctx.Request.Method, path))
                body = NormalizeMessagesBody(body, observations, normalizerDumpDir, log);

            upstream.Content = new ByteArrayContent(body);
            // If the incoming Content-Type fails to parse, the upstream content goes without one.
            if (MediaTypeHeaderValue.TryParse(ctx.Request.ContentType, out var contentType))
                upstream.Content.Headers.ContentType = contentType;
        }

        foreach (var header in ctx.Request.Headers)
        {
            if (SkippedRequestHeaders.Contains(header.Key, StringComparer.OrdinalIgnoreCase)) continue;
            // Headers that HttpRequestMessage.Headers refuses, such as Content-Encoding, are
            // retried on the content headers; with no body Content is null and those headers are
            // dropped.
            if (!upstream.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
                upstream.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
        }

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so relaying can begin while the
            // model is still producing output; the client's abort token cancels the upstream call.
            response = await client.SendAsync(upstream, HttpCompletionOption.ResponseHeadersRead, ctx.RequestAborted);
        }
        catch (HttpRequestException exception)
        {
            log.LogError(exception, "local-anthropic: upstream'e ulasilamadi ({Target}).", target);
            // Only HttpRequestException is recorded as a connect failure; cancellation and other
            // exceptions propagate unrecorded.
            observations.RecordFailure(new LocalAnthropicUpstreamFailure(DateTimeOffset.UtcNow, ctx.Request.Method, path,
                Status: null, LocalAnthropicObservations.Truncate(exception.Message), Stage: "connect"));
            ctx.Response.StatusCode = StatusCodes.Status502BadGateway;
            await ctx.Response.WriteAsync(Messages.ConductorMessages.Text("dispatch.local.proxy.upstream.unreachable", ("target", target.ToString())));
            return;
        }

        using (response)
        {
            // The response and its stream stay alive until relaying finishes, then the using block
            // disposes them.
            await RelayResponseAsync(ctx, response, path, observations, log);
        }
    }

    private static async Task RelayResponseAsync(HttpContext ctx, HttpResponseMessage response,
        string path, LocalAnthropicObservations observations, ILogger log)
    {
        // Status is set before any body write, since the first write starts the response and fixes
        // status and headers.
        ctx.Response.StatusCode = (int)response.StatusCode;
        foreach (var header in response.Headers.Concat(response.Content.Headers))
        {
            if (SkippedResponseHeaders.Contains(header.Key, StringComparer.OrdinalIgnoreCase)) continue;
            ctx.Response.Headers[header.Key] = header.Value.ToArray();
        }

        if (!response.IsSuccessStatusCode)
        {
            // Error bodies are read whole, so they can be both stored truncated in the ring and
            // sent in full to the client.
            var errorText = await response.Content.ReadAsStringAsync(ctx.RequestAborted);
            observations.RecordFailure(new LocalAnthropicUpstreamFailure(DateTimeOffset.UtcNow, ctx.Request.Method,
                path, (int)response.StatusCode, LocalAnthropicObservations.Truncate(errorText), Stage: "response"));
            log.LogWarning("local-anthropic: upstream BASARISIZ ({Status}) -- {Method} {Path}. Kayit gozlem halkasinda: GET {ObservationsPath} -> upstreamFailures (T#873, debt D17).",
                (int)response.StatusCode, ctx.Request.Method, path, ObservationsPath);
            await ctx.Response.WriteAsync(errorText, ctx.RequestAborted);
            return;
        }

        // Yanit tamponlanmadan, ilk bayttan itibaren istemciye aktarilir.
        ctx.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpResponseBodyFeature>()?.DisableBuffering();

        // The reply stream is disposed at method exit, after the copy and the checks below.
        await using var body = await response.Content.ReadAsStreamAsync(ctx.RequestAborted);

        // Messages cagrisinda akan baytlar, modelin arac cagrisini duz metin olarak yazip yazmadigi
        // icin izlenir.
        bool isMessagesCall = IsMessagesCall(ctx.Request.Method, path);
        // Non-messages calls get no scanner, so the malformed check at the end is skipped for
        // them.
        var scanner = isMessagesCall ? new ToolProtocolScanner() : null;

        // Akis message_stop/error olayiyla biter; ikisi de gorulmeden biterse yarim akis olarak kaydedilir.
        var completion = isMessagesCall && IsEventStream(response) ? new AnthropicStreamCompletionScanner() : null;
        // Byte count is kept only for the incomplete-stream record.
        long relayed;
        try
        {
            relayed = await CopyStreamingAsync(body, ctx.Response.Body, scanner, completion, ctx.RequestAborted);
        }
        catch (Exception exception) when (!ctx.RequestAborted.IsCancellationRequested)
        {
            // The filter leaves client disconnects out; any other copy failure is recorded with
            // the already-sent status code.
            observations.RecordFailure(new LocalAnthropicUpstreamFailure(DateTimeOffset.UtcNow, ctx.Request.Method, path,
                (int)response.StatusCode, LocalAnthropicObservations.Truncate("akis ortasinda koptu: " + exception.Message), Stage: "stream-broken"));
            log.LogWarning(exception, "local-anthropic: AKIS ORTASINDA KOPTU ({Status}) -- {Method} {Path}. Kayit gozlem halkasinda: GET {ObservationsPath} -> upstreamFailures (AIT-552, debt D39).",
                (int)response.StatusCode, ctx.Request.Method, path, ObservationsPath);
            // Rethrows with the original stack, since part of the body may already be on the wire
            // and no new status can be set.
            throw;
        }

        // completion is null for non-SSE or non-messages replies, so only event streams are
        // checked for a closing event.
        if (completion is { SawTerminalEvent: false } && !ctx.RequestAborted.IsCancellationRequested)
        {
            // RequestAborted ayiklanir: sayac yalnizca GERCEK yarim akisi tasimali, bagli
            // istemcinin vazgecmesini degil.
            observations.RecordFailure(new LocalAnthropicUpstreamFailure(DateTimeOffset.UtcNow, ctx.Request.Method,
                path, (int)response.StatusCode, $"akis kapanis olayi (message_stop) gorulmeden bitti -- {relayed} bayt aktarildi", Stage: "stream-incomplete"));
            log.LogWarning("local-anthropic: YARIM AKIS ({Status}) -- {Method} {Path}, {Relayed} bayttan sonra kapanis olayi GORULMEDEN bitti. Kosum is yapmadan bitmis olabilir; sonucu GECERLI SAYMA. Kayit: GET {ObservationsPath} -> upstreamFailures (AIT-552, debt D39).",
                (int)response.StatusCode, ctx.Request.Method, path, relayed, ObservationsPath);
        }

        if (scanner is not null)
        {
            // This finding is only logged and is not written to the observation store.
            if (scanner.IsMalformed)
            {
                log.LogWarning("local-anthropic: TOOL-PROTOKOL BOZULMASI -- model arac cagrisini duz metin olarak yazdi, yapisal tool_use blogu YOK. Kosum is yapmadan bitmis olabilir; sonucu GECERLI SAYMA. Imza kaynagi: T#857 / record/evidence/t842-cli-yolu-olcumu.");
            }
        }

    }

    /// <summary>
    /// Messages govdesini normalize eder: once gozlem kaydedilir, sonra system-rolu mesajlar ve
    /// arac arama bicimi donusturulur. Govde degismediyse ham baytlar aynen dondurulur.
    /// </summary>
    private static byte[] NormalizeMessagesBody(byte[] raw, LocalAnthropicObservations observations, string dumpDir, ILogger log)
    {
        // Bodies are assumed to be UTF-8, matching the JSON the normalizers read.
        var text = System.Text.Encoding.UTF8.GetString(raw);
        var parsed = AnthropicSystemRoleNormalizer.Parse(text);

        // Donusum YAPILMADAN once istegin bicimi gozlem olarak kayda alinir.
        var observation = LocalAnthropicObservations.FromRequest(parsed.Root, DateTimeOffset.UtcNow);
        // FromRequest may return null, in which case nothing is recorded.
        if (observation is not null) observations.Record(observation);

        // Donusum ONCESI govde dokulur (dokum aciksa).
        var dumpId = DumpIfEnabled(dumpDir, "pre", text, log);

        var normalized = AnthropicSystemRoleNormalizer.Normalize(parsed);
        // Arac arama bicimi ayri bir normalizer ile donusturulur.
        var searchNormalized = AnthropicToolSearchNormalizer.Normalize(parsed.Root);
        // When the tool-search pass reports a change, the output is re-serialized from
        // parsed.Root; otherwise the system-role normalizer's body is used.
        var outputBody = searchNormalized.Changed
            ? parsed.Root.ToJsonString()
            : normalized.Body;
        // Passing dumpId pairs the post file with the pre file under the same name prefix.
        if (dumpId is not null) DumpIfEnabled(dumpDir, "post", outputBody, log, dumpId);

        if (searchNormalized.Changed)
            log.LogInformation("local-anthropic: arac arama bicimi donusturuldu -- {Converted} tool_reference metne, {Removed} aracta defer_loading silindi (AIT-1684).",
                searchNormalized.ConvertedReferences, searchNormalized.RemovedDeferLoading);

        if (normalized.NormalizedMessages > 0)
            log.LogInformation("local-anthropic: {Count} system-rolu mesaj normalize edildi (onceki user mesajina birlesen: {Merged}); konum korundu.",
                normalized.NormalizedMessages, normalized.MergedIntoPrevious);
        else if (normalized.SkipReason is not null and not "no-messages-array")
            log.LogWarning("local-anthropic: system-rolu normalizasyonu ATLANDI ({Reason}) -- istek dokunulmadan iletiliyor.", normalized.SkipReason);
        // Only an output that is the very string decoded from raw returns the original bytes; any
        // other instance, even with equal text, is re-encoded as UTF-8.
        if (!ReferenceEquals(outputBody, text)) raw = System.Text.Encoding.UTF8.GetBytes(outputBody);
        return raw;
    }

    /// <summary>
    /// Kaynagi okundukca hedefe yazar ve her parcadan sonra flush eder; tarayicilar ayni baytlari
    /// gorur. Aktarilan toplam bayt sayisini dondurur.
    /// </summary>
    private static async Task<long> CopyStreamingAsync(Stream source, Stream destination, ToolProtocolScanner? scanner, AnthropicStreamCompletionScanner? completion, CancellationToken ct)
    {
        // The pool may hand back a larger array, so reads use buffer.Length; the finally returns
        // it even when a read or write throws.
        var buffer = ArrayPool<byte>.Shared.Rent(8192);
        long total = 0;
        try
        {
            int read;
            while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
            {
                // Both scanners see each chunk before it is written, so their state matches
                // exactly what the client received.
                scanner?.Append(buffer.AsSpan(0, read));
                completion?.Append(buffer.AsSpan(0, read));
                await destination.WriteAsync(buffer.AsMemory(0, read), ct);
                // Flushing each chunk pushes server-sent events out at once instead of holding
                // them in the output buffer.
                await destination.FlushAsync(ct);
                total += read;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
        return total;
    }

    /// <summary>
    /// Only a text/event-stream reply is checked for a closing event; a missing or other media type
    /// returns false.
    /// </summary>
    private static bool IsEventStream(HttpResponseMessage response)
        => string.Equals(response.Content.Headers.ContentType?.MediaType, "text/event-stream", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Teshis dokumu (yalnizca dizin verildiyse - runtime ayari):
    /// {id}-{stage}.json olarak yazilir; "pre" ile "post" ayni {id} ile eslenir.
    /// </summary>
    private static string? DumpIfEnabled(string dir, string stage, string body, ILogger log, string? id = null)
    {
        // A null, empty or whitespace directory turns dumping off.
        if (string.IsNullOrWhiteSpace(dir)) return null;
        // Millisecond time serves as the id; 14:03:07.042 UTC gives 140307-042, so the files are
        // 140307-042-pre.json and 140307-042-post.json.
        id ??= DateTime.UtcNow.ToString("HHmmss-fff");
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, id + "-" + stage + ".json"), body);
        }
        catch (Exception exception)
        {
            // Dump failures are logged and swallowed, and the id is still returned, so the proxied
            // request goes on.
            log.LogWarning(exception, "local-anthropic: teshis dokumu yazilamadi ({Dir}).", dir);
        }
        return id;
    }

    private static bool IsMessagesCall(string method, string path)
        => HttpMethods.IsPost(method) && path.EndsWith(MessagesPath, StringComparison.OrdinalIgnoreCase);

    private static bool HasBody(HttpRequest request)
        => request.ContentLength > 0 || request.Headers.TransferEncoding.Count > 0;

    private static class StStatusCodes
    {
        public const int MisconfiguredUpstream = 500;
        public const int UpstreamUnreachable = 502;
    }
}
