/*
 * Lists and reads agent session transcripts that live inside WSL by running short bash scripts
 * through the configured runner command and parsing what they print. ListAsync runs ListScript,
 * and ParseList turns each tab-separated line into a SessionTranscriptFile whose path carries the
 * "wsl:" prefix. OpenAsync strips that prefix, runs ReadScript, and ParseRead decodes the base64
 * body into a read-only MemoryStream. Both scripts print a status line first: "T:" means found and
 * "M:" means the root or file is missing. Any other first line is reported as unmeasured or raised
 * as an IOException.
 */
using System.Globalization;
using PriroTec.AgentCli;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Process;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.SessionCosts;

/// <summary>
/// Runner'ın çalıştığı WSL makinesindeki transcript'leri WSL köprüsü üzerinden okuyan kaynak.
/// Oturum kimliği ve türü dosyanın güzergâhından türetilir; kaynak yolları <c>wsl:</c> ile öneklenir.
/// </summary>
public sealed class WslSessionTranscriptSource : ISessionTranscriptSource
{
    private readonly IProcessRunner processes;
    private readonly IOptions<ConductorOptions> options;

    public WslSessionTranscriptSource(IProcessRunner processes, IOptions<ConductorOptions> options)
    {
        this.processes = processes;
        this.options = options;
    }

    public string Name => SourceName;

    /// <summary>
    /// Tek köprü çağrısında hem kökün varlığını hem dosya listesini alır.
    /// </summary>
    public async Task<SessionTranscriptListing> ListAsync(CancellationToken ct)
    {
        // When scanning is disabled, no process is started, and the listing's reason names the
        // configuration key.
        if (!options.Value.SessionCosts.ScanWsl)
            return SessionTranscriptListing.Off(ScanWslKey + "=false");
        var result = await processes.RunAsync(options.Value.Runner.Command, WslBridge.BashLc(ListScript()), cancellationToken: ct);
        // A failed bridge call becomes an Unmeasured listing rather than an exception, so listing
        // errors reach callers as data.
        if (!result.Success)
            return SessionTranscriptListing.Unmeasured($"WSL koprusu cikis kodu {result.ExitCode}: {Tail(result.Stderr, result.Stdout)}");
        return ParseList(result.Stdout);
    }

    public async Task<Stream> OpenAsync(string path, CancellationToken ct)
    {
        // Only paths built by ParseList are accepted; for example, "wsl:proj/abc.jsonl" yields the
        // relative path "proj/abc.jsonl".
        if (!path.StartsWith(PathPrefix, StringComparison.Ordinal))
            throw new IOException("WSL kaynagina ait olmayan yol: " + path);
        var relative = path[PathPrefix.Length..];
        var result = await processes.RunAsync(options.Value.Runner.Command, WslBridge.BashLc(ReadScript(relative)), cancellationToken: ct);
        if (!result.Success)
            throw new IOException($"WSL koprusu cikis kodu {result.ExitCode}: {Tail(result.Stderr, result.Stdout)}");
        return ParseRead(result.Stdout);
    }

    public const string SourceName = "wsl";
    public const string PathPrefix = "wsl:";
    /// <summary>
    /// Kaynağı kapatan yapılandırma anahtarı; kapalı listelemenin gerekçesinde bu yazımla görünür.
    /// </summary>
    public const string ScanWslKey = "Conductor:SessionCosts:ScanWsl";
    /// <summary>
    /// The root uses CLAUDE_CONFIG_DIR when it is set and $HOME/.claude otherwise; the quotes keep
    /// an expanded path with spaces as one word.
    /// </summary>
    private const string Root = "\"${CLAUDE_CONFIG_DIR:-$HOME/.claude}/projects\"";

    /// <summary>
    /// Kök varsa <c>T:</c> satırının ardından her transcript için boyut, değişim anı ve göreli yol
    /// yazar; kök yoksa yalnız <c>M:</c> yazar.
    /// </summary>
    public static string ListScript() =>
        $"d={Root}; if [ -d \"$d\" ]; then echo {"T:"}; find \"$d\" -mindepth 2 -maxdepth 4 -type f -name '*.jsonl' -printf '%s\\t%T@\\t%P\\n'; else echo {"M:"}; fi";

    /// <summary>
    /// Satırlar yol sırasıyla gelir: <c>projects/&lt;proje&gt;/&lt;kimlik&gt;.jsonl</c> (ana) ve
    /// <c>projects/&lt;proje&gt;/&lt;üst&gt;/subagents/agent-*.jsonl</c> (alt ajan).
    /// </summary>
    public static SessionTranscriptListing ParseList(string stdout)
    {
        // Trailing carriage returns are removed so that the status check and the tab-separated
        // fields still match with CRLF output.
        var lines = (stdout ?? "").Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var status = lines.Count == 0 ? "" : lines[0].Trim();
        if (status == "M:") return SessionTranscriptListing.NoRoot();
        if (status != "T:") return SessionTranscriptListing.Unmeasured("WSL listeleme ciktisi isaret tasimiyor");
        var files = new List<SessionTranscriptFile>();
        foreach (var line in lines.Skip(1))
        {
            if (line.Length == 0) continue;
            var parts = line.Split('\t');
            // A single malformed line makes the whole listing Unmeasured instead of returning a
            // partial list; NumberStyles.None also rejects signs and spaces in the size.
            if (parts.Length != 3 || !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var length)
                || !decimal.TryParse(parts[1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var epoch))
                return SessionTranscriptListing.Unmeasured("WSL listeleme satiri ayristirilamadi: " + line);
            // epoch kesirlidir; ikili kayan nokta en yakın tike farklı yuvarlayabileceğinden decimal ile çevrilir
            if (Classify(parts[2]) is not { } route) continue;
            var (sessionId, kind) = route;
            // The epoch is converted to ticks; for example, 12.5 seconds times 10,000,000 gives
            // 125,000,000 ticks after the Unix epoch.
            files.Add(new SessionTranscriptFile(PathPrefix + parts[2], sessionId, kind, length,
                DateTimeOffset.UnixEpoch.AddTicks((long)decimal.Round(epoch * TimeSpan.TicksPerSecond))));
        }
        return SessionTranscriptListing.Scanned(files);
    }

    /// <summary>Güzergâhtan oturum kimliği ve türü; tanınmayan düzendeki dosya için null.</summary>
    private static (string SessionId, string Kind)? Classify(string relative)
    {
        // "p/abc.jsonl" gives ("abc", "main"), and "p/parent/subagents/agent-1.jsonl" gives
        // ("parent", "subagent"); empty segments, such as a leading slash, and a three-part path
        // give null.
        var parts = relative.Split('/');
        if (parts.Any(s => s.Length == 0) || !parts[^1].EndsWith(".jsonl", StringComparison.Ordinal)) return null;
        return parts.Length switch
        {
            2 => (Path.GetFileNameWithoutExtension(parts[1]), "main"),
            4 when parts[2] == "subagents" => (parts[1], "subagent"),
            _ => null,
        };
    }

    public static string ReadScript(string relative) =>
        // Göreli yol base64 ile taşınır; kabuk yorumlamasına açık kalmaz.
        $"p={Root}/\"$(echo {WslBridge.ToBase64(relative)} | base64 -d)\"; " +
        $"if [ -f \"$p\" ]; then echo {"T:"}; base64 -w0 \"$p\"; echo; " +
        $"else echo {"M:"}; fi";

    public static Stream ParseRead(string stdout)
    {
        // Everything before the first newline is the status; the rest is the base64 body that the
        // script ends with echo.
        var index = (stdout ?? "").IndexOf('\n');
        var status = (index < 0 ? (stdout ?? "") : stdout![..index]).Trim();
        if (status == "M:") throw new FileNotFoundException("WSL transcript dosyasi artik yok");
        if (status != "T:") throw new IOException("WSL okuma ciktisi isaret tasimiyor");
        try
        {
            // Trim drops the newline added by echo; a "T:" with no following line decodes to an
            // empty stream.
            return new MemoryStream(Convert.FromBase64String(index < 0 ? "" : stdout![(index + 1)..].Trim()), writable: false);
        }
        catch (FormatException ex) { throw new IOException("WSL okuma ciktisi base64 degil: " + ex.Message, ex); }
    }

    private static string Tail(string stderr, string stdout)
    {
        var text = (string.IsNullOrWhiteSpace(stderr) ? stdout ?? "" : stderr).Trim();
        // Stderr is preferred and stdout is the fallback; only the last 300 characters are kept,
        // prefixed with "...".
        return text.Length > 300 ? "..." + text[^300..] : text;
    }
}
