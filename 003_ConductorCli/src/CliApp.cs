/*
 * Parses the command line into one of three option records, reads the matching .mcp.json entry,
 * and hands the work to a builds or turns wait command that polls over HTTP. Parse returns an
 * error message or null, and it fills the command and config path only on success. RunAsync turns
 * an error message into exit code 2 and prints the usage. Both output streams go through masking
 * writers, which start hiding the bearer token once the config has been read. The clock and delay
 * hooks let the polling run without real waiting.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;

namespace PriroTec.Conductor.Cli;

/// <summary>
/// Enstrumanın bekçi komutları: hal değişene, iş bitene ya da süre dolana dek okumayı yineler. Sonuç stdout'ta,
/// teşhis stderr'de. Çıkış kodları: 2 kullanım, 3 zaman aşımı, 4 boş sorgu ya da açık tur yok, 5 açık turlar
/// devredildi, 10–17 .mcp.json ve HTTP hataları; 0 hal değişti. Kesilince 130.
/// </summary>
internal static class CliApp
{
    /// <summary>Varsayılan en fazla bekleme. Süre parçası "90s" / "30m" / "2h"; birimsiz sayı saniyedir.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Default pause between two reads; Parse replaces it with the --interval value, which must not
    /// fall below MinimumInterval.
    /// </summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(10);

    /// <summary>En kısa okuma aralığı.</summary>
    public static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(2);

    /// <summary>Tek bir HTTP isteğinin zaman aşımı.</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Printed to stderr after the parse error message, just before exit code 2 is returned.
    /// </summary>
    public const string Usage =
        "kullanim: conductor-cli turns wait --coordinator <ad> [--mcp-config <yol>] [--timeout <sure>] [--interval <sure>]\n" +
        "          conductor-cli turns wait --until-closed <tur> [--until-closed <tur> ...] [--mcp-config <yol>] [--timeout <sure>] [--interval <sure>]\n" +
        "          conductor-cli builds wait --job <id> [--mcp-config <yol>] [--timeout <sure>] [--interval <sure>]\n" +
        "          conductor-cli locks wait --job <id> [--mcp-config <yol>] [--timeout <sure>] [--interval <sure>]\n" +
        "\n" +
        "  --coordinator  koordinatorun guncel adi (list_turns coordinator suzgeciyle ayni)\n" +
        "  --until-closed dispatch reddindeki engelleyen turun adresi; hepsi kapaninca biter (--coordinator ile birlikte verilmez)\n" +
        "  --job          serit isinin id'si (builds wait: request_build, locks wait: request_lock_refresh yaniti)\n" +
        "  --mcp-config   conductor girisini tasiyan .mcp.json (varsayilan: calisma dizinindeki .mcp.json);\n" +
        "                 turns wait 'conductor', builds wait ve locks wait 'conductor-lane' girisini okur\n" +
        "  --timeout      en fazla bekleme (varsayilan 30m); sure: 90s | 30m | 2h, birimsiz sayi saniye\n" +
        "  --interval     iki okuma arasi (varsayilan 10s, en az 2s)\n" +
        "\n" +
        "cikis: 0 hal degisti | 3 zaman asimi | 4 bos sorgu ya da acik tur yok | 5 acik turlar devredildi | 2 kullanim\n" +
        "       10 .mcp.json | 11 401 | 12 403 | 13 503 | 14 ulasilamadi | 15 ad belirsiz | 16 beklenmeyen yanit | 17 okuma kirpildi\n" +
        "builds wait, locks wait: 0 is bitti (sonuc stdout'ta) | 4 is bu seridin projesinde yok; digerleri ayni";

    /// <param name="time">Bekleme saati; verilmezse sistem saati.</param>
    /// <param name="delay">İki okuma arasındaki bekleme; verilmezse saat üzerinden Task.Delay.</param>
    public static async Task<int> RunAsync(
        string[] args,
        TextWriter stdout,
        TextWriter stderr,
        string workingDirectory,
        CancellationToken ct,
        HttpMessageHandler? handler = null,
        TimeProvider? time = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // Disposing these at the end of RunAsync flushes any partial line to the real streams;
        // text written before Protect is called below is not masked.
        using var output = new SecretMaskingWriter(stdout);
        using var errors = new SecretMaskingWriter(stderr);
        var parsed = Parse(args, workingDirectory, out var command, out var configPath);
        // A non-null result is the error text, and command and configPath are then not usable.
        if (parsed is not null)
        {
            await errors.WriteLineAsync(parsed);
            await errors.WriteLineAsync(Usage);
            return 2;
        }

        ConductorEndpoint endpoint;
        try
        {
            // Builds options, which also carry the locks verb's job kind, read the conductor-lane
            // entry, and turns commands read conductor. configPath is non-null here because Parse
            // sets a default on every success path.
            endpoint = command is BuildsWaitOptions ? McpConfigReader.ReadLane(configPath!) : McpConfigReader.Read(configPath!);
        }
        catch (InstrumentException e)
        {
            var where = command is BuildsWaitOptions ? "isin hali okunmadi" : "donus teslim hali okunmadi";
            await errors.WriteLineAsync($"enstruman: {e.Message} -- {where}");
            // The exception carries its own exit code, so configuration failures surface as 10
            // without mapping the message.
            return e.ExitCode;
        }

        // From here on, any output line that contains the token has it replaced by the mask on
        // both streams.
        output.Protect(endpoint.Token);
        errors.Protect(endpoint.Token);
        var clock = time ?? TimeProvider.System;
        // The default delay uses the same TimeProvider, so an injected clock also drives the waits
        // between reads.
        var wait = delay ?? ((span, token) => Task.Delay(span, clock, token));
        // disposeHandler: false leaves an injected handler usable after this client is disposed.
        using var http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // This limits each single request only; the overall wait is limited by the --timeout value
        // inside the commands.
        http.Timeout = RequestTimeout;
        try
        {
            return command switch
            {
                BuildsWaitOptions build => await new BuildsWaitCommand(
                    new BuildsClient(http, endpoint, build.JobKind), clock, wait, output, errors).RunAsync(build, ct),
                TurnsWaitOptions turns => await new TurnsWaitCommand(new TurnsClient(http, endpoint), clock, wait, output, errors).RunAsync(turns, ct),
                TurnsUntilClosedOptions until => await new TurnsWaitCommand(new TurnsClient(http, endpoint), clock, wait, output, errors)
                    .RunUntilClosedAsync(until, ct),
                _ => throw new InvalidOperationException("cozulmus komut tanimsiz: " + command?.GetType().Name),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation that comes from ct is caught; a cancelled request not caused by
            // ct, such as an HttpClient timeout, is not turned into 130 here.
            await errors.WriteLineAsync("kesildi");
            return 130;
        }
    }

    internal static string? Parse(string[] args, string workingDirectory, out object? command, out string? configPath)
    {
        command = null;
        configPath = null;
        // The verb is the first two arguments joined by a space, e.g. "builds wait"; with fewer
        // than two arguments it is null and matches nothing.
        var verb = args.Length >= 2 ? args[0] + ' ' + args[1] : null;
        // Lane verbs are looked up in LaneJobKind.All by their Verb; "turns wait" has no kind and
        // is handled by name.
        var kind = LaneJobKind.All.FirstOrDefault(k => k.Verb == verb);
        if (verb != "turns wait" && kind is null)
        {
            // With a single argument, Take(2) prints just that argument.
            return "bilinmeyen komut: " + (args.Length == 0 ? "(bos)" : string.Join(' ', args.Take(2)));
        }

        // Only the verb's own identifier flag is accepted, so --job under turns wait or
        // --coordinator under builds wait falls through to the unknown option error.
        var trackLabel = verb == "turns wait" ? "--coordinator" : "--job";
        var idLabel = verb == "turns wait" ? "coordinator" : "job";
        string? identifier = null;
        var turns = new List<string>();
        var timeout = DefaultTimeout;
        var interval = DefaultInterval;
        // Options start at index 2 and are read in pairs, and every option takes a value, so an
        // option left alone at the end is an error. A repeated option overwrites the earlier
        // value, except --until-closed, which accumulates.
        for (var i = 2; i < args.Length; i++)
        {
            var option = args[i];
            if (i + 1 >= args.Length)
            {
                return option + " deger istiyor";
            }

            var value = args[++i];
            if (option == trackLabel)
            {
                // Trimmed so that a value made only of whitespace counts as missing in the checks
                // below.
                identifier = value.Trim();
            }
            else if (option == "--until-closed" && verb == "turns wait")
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return "--until-closed bos olamaz";
                }

                turns.Add(value.Trim());
            }
            else
            {
                switch (option)
                {
                    case "--mcp-config":
                        // A relative path resolves against workingDirectory, not the process's
                        // current directory.
                        configPath = Path.GetFullPath(value, workingDirectory);
                        break;
                    case "--timeout":
                        if (!CliDuration.TryParse(value, out timeout))
                        {
                            return "--timeout gecersiz: " + value;
                        }

                        break;
                    case "--interval":
                        if (!CliDuration.TryParse(value, out interval))
                        {
                            return "--interval gecersiz: " + value;
                        }

                        // Example: "1s" parses, but it fails here because 1 second is below the 2
                        // second minimum.
                        if (interval < MinimumInterval)
                        {
                            return "--interval en az " + CliDuration.Format(MinimumInterval);
                        }

                        break;
                    default:
                        return "bilinmeyen secenek: " + option;
                }
            }
        }

        // Checked after the loop, so the conflict is caught whatever order the options came in.
        if (turns.Count > 0)
        {
            if (!string.IsNullOrEmpty(identifier))
            {
                return "--coordinator ile --until-closed birlikte verilmez";
            }

            configPath ??= Path.Combine(workingDirectory, McpConfigReader.FileName);
            // Duplicate turn addresses are removed with ordinal comparison, keeping the order in
            // which each was first seen.
            command = new TurnsUntilClosedOptions(turns.Distinct(StringComparer.Ordinal).ToList(), timeout, interval);
            return null;
        }

        if (string.IsNullOrEmpty(identifier))
        {
            // Example: builds wait with no --job gives "--job zorunlu".
            return "--" + idLabel + " zorunlu";
        }

        // Falls back to .mcp.json in the working directory when --mcp-config was not given.
        configPath ??= Path.Combine(workingDirectory, McpConfigReader.FileName);
        // kind is non-null on the builds branch because a non-turns verb only passes the first
        // check with a matching kind.
        command = verb == "turns wait"
            ? new TurnsWaitOptions(identifier, timeout, interval)
            : new BuildsWaitOptions(identifier, timeout, interval, kind!);
        return null;
    }
}

/// <summary>"90s" / "30m" / "2h"; sayının sonunda birim yoksa saniye. Yalnız tamsayı, en az 1.</summary>
internal static class CliDuration
{
    public static bool TryParse(string? text, out TimeSpan value)
    {
        // value stays default on every false return.
        value = default;
        var raw = (text ?? "").Trim();
        if (raw.Length == 0)
        {
            return false;
        }

        // The last character decides the unit, and it is stripped only if it is an ASCII letter,
        // so "45" is read as 45 seconds.
        var unit = char.ToLowerInvariant(raw[^1]);
        var digits = char.IsAsciiLetter(unit) ? raw[..^1] : raw;
        // NumberStyles.None admits only digits, so signs, spaces, decimal points and thousands
        // separators fail, as does a number too large for int; zero is rejected too.
        if (!int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            return false;
        }

        // Trace: "2H" gives unit 'h' and amount 2, so two hours. "5d" maps to default, and the
        // zero check below turns that into false.
        value = (char.IsAsciiLetter(unit) ? unit : 's') switch
        {
            'm' => TimeSpan.FromMinutes(amount),
            'h' => TimeSpan.FromHours(amount),
            's' => TimeSpan.FromSeconds(amount),
            _ => default,
        };
        return value > TimeSpan.Zero;
    }

    /// <summary>
    /// Picks the largest whole unit: two hours gives "2h", 90 minutes gives "90m" because 1.5 hours
    /// is not whole, and 2 seconds gives "2s".
    /// </summary>
    public static string Format(TimeSpan value) => value.TotalHours >= 1 && value.TotalHours % 1 == 0
        ? $"{value.TotalHours:0}h"
        : value.TotalMinutes >= 1 && value.TotalMinutes % 1 == 0
            ? $"{value.TotalMinutes:0}m"
            : $"{value.TotalSeconds:0}s";
}
