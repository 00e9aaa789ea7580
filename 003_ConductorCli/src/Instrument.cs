/*
 * Turns an .mcp.json server entry into a base address and bearer token, maps HTTP problem
 * responses to exit codes, decides which snapshot changes end a turn wait, and masks the token in
 * text output. Configuration faults are raised as InstrumentException with exit code 10, which
 * RunAsync reports and returns. ReturnWaitPredicate compares a previous and a current snapshot by
 * turn id and signal id. SecretMaskingWriter buffers each line, so the protected token is replaced
 * even when it arrives across several writes.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace PriroTec.Conductor.Cli;

/// <summary>Çıkış kodu kontratıyla eşlenen teslim hataları.</summary>
internal sealed class InstrumentException : Exception
{
    /// <summary>
    /// The exit code travels with the exception, so callers can return it without interpreting the
    /// message.
    /// </summary>
    public InstrumentException(int exitCode, string message)
        : base(message) => this.ExitCode = exitCode;

    public int ExitCode { get; }
}

/// <summary>Ulaşılan uç ve kimliği. Belirteç <c>ts_pat_v1_</c> ile başlar.</summary>
internal sealed record ConductorEndpoint(Uri BaseAddress, string Token);

/// <summary>
/// <c>.mcp.json</c>'daki <c>conductor</c> ya da <c>conductor-lane</c> girişini okur: uç adresi ve Bearer belirteci.
/// Dosya yazmaz. Koordinatör ucu <c>/mcp</c> ile, şerit ucu <c>/mcp/lane/{proje}/{yuva}</c> biçimindedir.
/// </summary>
internal static class McpConfigReader
{
    public const string FileName = ".mcp.json";
    public const string ServerName = "conductor";
    public const string LaneServerName = "conductor-lane";
    private const string McpPath = "/mcp";
    private const string LanePathPrefix = "/mcp/lane/";
    private const string BearerScheme = "Bearer";
    private const string PatPrefix = "ts_pat_v1_";

    public static ConductorEndpoint Read(string path)
        => Read(path, ServerName, CoordinatorBase);

    public static ConductorEndpoint ReadLane(string path)
        => Read(path, LaneServerName, LaneBase);

    /// <summary>
    /// Only the base-address function differs per entry: coordinator entries drop the /mcp suffix,
    /// and lane entries keep the full lane path.
    /// </summary>
    private static ConductorEndpoint Read(string path, string serverName, Func<Uri, string, Uri> baseOf)
    {
        string json;
        try
        {
            json = File.ReadAllText(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are mapped to exit code 10; the message names the
            // exception type, not its text.
            throw Config(path + " okunamadi (" + e.GetType().Name + ")");
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            // Malformed JSON is reported with the same exit code 10.
            throw Config(path + " gecerli JSON degil");
        }

        // The document is disposed after the url and token strings have been taken out of it.
        using (document)
        {
            // Property names are matched case-insensitively at each level, so "MCPServers" is also
            // found.
            if (!TryProperty(document.RootElement, "mcpServers", out var servers) || !TryProperty(servers, serverName, out var server))
            {
                throw Config(path + " icinde mcpServers." + serverName + " girisi yok");
            }

            var raw = UrlOf(server, path, serverName);
            // The url is checked and rebased before the token is read, so a bad url is reported
            // even when the header is also wrong.
            return new ConductorEndpoint(baseOf(raw, path + " mcpServers." + serverName + ".url"), TokenOf(server, path, serverName));
        }
    }

    private static Uri UrlOf(JsonElement server, string path, string serverName)
    {
        // Relative urls and any scheme other than http or https, such as ws, fail here.
        if (!TryProperty(server, "url", out var url) || url.ValueKind != JsonValueKind.String
            || !Uri.TryCreate(url.GetString(), UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
        {
            throw Config(path + " mcpServers." + serverName + ".url mutlak bir http(s) adresi degil");
        }

        return parsed;
    }

    // Koordinatör ucu /mcp ile biter; temel adres bu parça kırpılarak elde edilir.
    private static Uri CoordinatorBase(Uri url, string where)
    {
        // Trailing slashes are trimmed first, so "/mcp/" and "/mcp" are treated alike.
        var path = url.AbsolutePath.TrimEnd('/');
        // The comparison includes the leading slash, so a path such as "/foomcp" is rejected.
        if (!path.EndsWith(McpPath, StringComparison.OrdinalIgnoreCase))
        {
            throw Config($"{where} koordinator ucu ({McpPath}) degil: {url.GetLeftPart(UriPartial.Path)}");
        }

        var builder = new UriBuilder(url);
        path = path[..^McpPath.Length];
        // The trailing slash keeps the last segment in place when relative request paths are
        // resolved against this base.
        builder.Path = path + "/";
        builder.Query = "";
        builder.Fragment = "";
        return builder.Uri;
    }

    // Şerit ucu /mcp/lane/{proje}/{yuva} biçimindedir; temel adres bu yolun kendisidir.
    private static Uri LaneBase(Uri url, string where)
    {
        var path = url.AbsolutePath.TrimEnd('/');
        // The prefix may appear anywhere in the path, so a lane route placed behind an extra path
        // prefix is accepted.
        var index = path.IndexOf(LanePathPrefix, StringComparison.OrdinalIgnoreCase);
        var segments = index < 0 ? [] : path[(index + LanePathPrefix.Length)..].Split('/');
        // Exactly two non-empty segments must follow the prefix: "/mcp/lane/p/s" passes, while
        // "/mcp/lane/p" and "/mcp/lane/p/s/x" fail.
        if (segments.Length != 2 || segments.Any(s => s.Length == 0))
        {
            throw Config($"{where} serit rotasi ({LanePathPrefix}{{proje}}/{{yuva}}) degil: {url.GetLeftPart(UriPartial.Path)}");
        }

        var builder = new UriBuilder(url);
        // Unlike the coordinator base, the whole lane path is kept, e.g. .../mcp/lane/p/s/.
        builder.Path = path + "/";
        builder.Query = "";
        builder.Fragment = "";
        return builder.Uri;
    }

    private static string TokenOf(JsonElement server, string path, string serverName)
    {
        if (!TryProperty(server, "headers", out var headers) || !TryProperty(headers, "Authorization", out var authorization)
            || authorization.ValueKind != JsonValueKind.String)
        {
            throw Config(path + " mcpServers." + serverName + ".headers.Authorization yok");
        }

        // Splits into at most two parts: the scheme and the rest after the first separating space.
        var parts = (authorization.GetString() ?? "").Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The scheme is matched case-insensitively, but the token prefix must match exactly, so
        // "bearer" passes while a prefix in different case fails.
        if (parts.Length != 2 || !string.Equals(parts[0], BearerScheme, StringComparison.OrdinalIgnoreCase) || !parts[1].StartsWith(PatPrefix, StringComparison.Ordinal))
        {
            throw Config($"{path} mcpServers.{serverName}.headers.Authorization '{BearerScheme} {PatPrefix}*' biciminde degil");
        }

        // Only the part after the scheme is returned; RunAsync registers this value for masking.
        return parts[1];
    }

    /// <summary>
    /// A non-object element yields false instead of throwing, and because names are compared
    /// case-insensitively, the first matching property wins.
    /// </summary>
    private static bool TryProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Every configuration fault shares exit code 10.
    /// </summary>
    private static InstrumentException Config(string message) => new(10, message);
}

/// <summary>
/// Problem Details gövdesinden <c>title</c> ve <c>detail</c> alanlarını okur; içerik türüne değil doğrudan gövdeye bakılır.
/// </summary>
internal static class ProblemDetailsBody
{
    /// <summary>
    /// Empty, non-JSON or non-object bodies all yield two nulls, so callers can build the message
    /// without extra checks.
    /// </summary>
    public static (string? Title, string? Detail) Of(string body)
    {
        try
        {
            using var parsed = JsonDocument.Parse(body);
            if (parsed.RootElement.ValueKind != JsonValueKind.Object)
            {
                return (null, null);
            }

            return (Text(parsed.RootElement, "title"), Text(parsed.RootElement, "detail"));
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// The ambiguity title takes precedence over the status; any status other than 401, 403 and
    /// 503, such as 404 or 500, maps to 16.
    /// </summary>
    public static int ExitCodeOf(HttpStatusCode status, string? title) => title == "turn.coordinator.query.ambiguous"
        ? 15
        : status switch
        {
            HttpStatusCode.Unauthorized => 11,
            HttpStatusCode.Forbidden => 12,
            HttpStatusCode.ServiceUnavailable => 13,
            _ => 16,
        };

    /// <summary>
    /// Example: title "t" and detail "d" give " t: d", a detail alone gives ": d", and neither
    /// gives an empty string.
    /// </summary>
    public static string Suffix(string? title, string? detail) =>
        (title is null ? "" : " " + title) + (detail is null ? "" : ": " + detail);

    /// <summary>
    /// Unlike TryProperty, this lookup is case-sensitive, and a value that is not a string counts
    /// as absent.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;
}

/// <summary>
/// Tur anlık görüntülerinden dönüş sinyallerini ve "awaiting-coordinator" hâline geçişleri çıkaran karar yüzeyi.
/// </summary>
internal static class ReturnWaitPredicate
{
    public const string AwaitingCoordinator = "awaiting-coordinator";
    public const string Cooled = "cooled";

    /// <summary>
    /// Lists the turns whose HasSignals is set, in snapshot order.
    /// </summary>
    public static IReadOnlyList<TurnObservation> Signaled(TurnsSnapshot snapshot)
        => snapshot.Turns.Where(t => t.HasSignals).ToList();

    public static IReadOnlyList<TurnObservation> Changes(TurnsSnapshot previous, TurnsSnapshot current)
    {
        // TryAdd keeps the first observation of a repeated id instead of throwing.
        var before = new Dictionary<string, TurnObservation>(StringComparer.Ordinal);
        foreach (var turn in previous.Turns)
        {
            before.TryAdd(turn.Id, turn);
        }

        // Signal ids are gathered across all previous turns, so a signal counts as new only if no
        // earlier turn carried it; a null signal list is treated as empty.
        var seenSignals = previous.Turns.SelectMany(t => t.Signals ?? []).Select(s => s.Id).ToHashSet();
        // A current turn is reported if it carries an unseen signal. It is also reported if it
        // awaits the coordinator and was absent before, was not awaiting before, has a changed
        // ReturnStatus, or its lane build just became finished-unread.
        return current.Turns
            .Where(turn => (turn.Signals ?? []).Any(signal => !seenSignals.Contains(signal.Id))
                || IsAwaitingCoordinator(turn) && (!before.TryGetValue(turn.Id, out var earlier)
                    || !IsAwaitingCoordinator(earlier)
                    || !string.Equals(earlier.ReturnStatus, turn.ReturnStatus, StringComparison.Ordinal)
                    || BecameFinishedUnread(earlier.LaneBuild, turn.LaneBuild)))
            .ToList();
    }

    /// <summary>
    /// True when the current build is finished-unread and the earlier one was missing, was not
    /// finished-unread, or was a different job; the same finished job seen twice gives false.
    /// </summary>
    private static bool BecameFinishedUnread(LaneBuildObservation? earlier, LaneBuildObservation? current) =>
        current is not null && current.IsFinishedUnread
        && (earlier is null || !earlier.IsFinishedUnread || !string.Equals(earlier.JobId, current.JobId, StringComparison.Ordinal));

    /// <summary>
    /// Any warning counts as an open turn; otherwise each turn must stand exactly at "cooled", so
    /// an empty snapshot without warnings has none open.
    /// </summary>
    public static bool HasOpenTurns(TurnsSnapshot snapshot) =>
        snapshot.Warnings.Count > 0 || snapshot.Turns.Any(t => !string.Equals(t.Standing, Cooled, StringComparison.Ordinal));

    /// <summary>Devredilmiş tur kaydı var mı.</summary>
    public static bool HasHandedOverTurns(TurnsSnapshot snapshot) => snapshot.HandedOver is { Count: > 0 };

    /// <summary>
    /// Ordinal comparison, so "Awaiting-Coordinator" does not match.
    /// </summary>
    private static bool IsAwaitingCoordinator(TurnObservation turn) =>
        string.Equals(turn.Standing, AwaitingCoordinator, StringComparison.Ordinal);
}

/// <summary>
/// Satır satır yazan ve korunan belirteci her satırda <see cref="Mask" /> ile değiştiren yazar; belirteç hiçbir
/// çıktıya açık hâliyle geçmez.
/// </summary>
internal sealed class SecretMaskingWriter : TextWriter
{
    public const string Mask = "****";

    /// <summary>
    /// Receives completed lines; this writer flushes it but never disposes it.
    /// </summary>
    private readonly TextWriter inner;
    /// <summary>
    /// Holds the current unfinished line until a newline or Flush arrives.
    /// </summary>
    private readonly StringBuilder pending = new();
    /// <summary>
    /// Only the most recent non-empty value passed to Protect is masked.
    /// </summary>
    private string? secret;

    public SecretMaskingWriter(TextWriter inner) => this.inner = inner;

    public override Encoding Encoding => this.inner.Encoding;

    /// <summary>Maskelenecek belirteci ayarlar; boş değer yok sayılır.</summary>
    public void Protect(string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            this.secret = value;
        }
    }

    /// <summary>
    /// Every write ends up here, including TextWriter overloads not overridden in this class, which
    /// is what lets masking work on whole lines.
    /// </summary>
    public override void Write(char value)
    {
        if (value == '\n')
        {
            this.FlushLine(newline: true);
            return;
        }

        this.pending.Append(value);
    }

    public override void Write(string? value)
    {
        foreach (var c in value ?? "")
        {
            this.Write(c);
        }
    }

    public override void WriteLine(string? value)
    {
        this.Write(value);
        this.Write('\n');
    }

    /// <summary>
    /// Completes synchronously; nothing on the inner writer is awaited.
    /// </summary>
    public override Task WriteLineAsync(string? value)
    {
        this.WriteLine(value);
        return Task.CompletedTask;
    }

    public override void Flush()
    {
        // A partial line is written without a newline and masked as far as it has arrived.
        this.FlushLine(newline: false);
        this.inner.Flush();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposal pushes any pending text to the inner writer.
            this.Flush();
        }

        base.Dispose(disposing);
    }

    private void FlushLine(bool newline)
    {
        // A trailing carriage return is dropped, so CRLF input does not leave a stray '\r' before
        // the inner writer's own newline.
        var text = this.pending.ToString().TrimEnd('\r');
        this.pending.Clear();
        if (this.secret is not null)
        {
            // Replacing over the whole buffered line masks a token even when it came in through
            // several Write calls.
            text = text.Replace(this.secret, Mask, StringComparison.Ordinal);
        }

        if (newline)
        {
            this.inner.WriteLine(text);
            return;
        }

        // An empty partial line writes nothing, so repeated flushes add no output.
        if (text.Length > 0)
        {
            this.inner.Write(text);
        }
    }
}
