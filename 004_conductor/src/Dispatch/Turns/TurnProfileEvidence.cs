/*
 * Reads back which model and effort a turn actually ran with and grades them against its execution
 * profile. ProbeScript builds one shell command that prints the job's state.json and the
 * transcript's first assistant line as base64, and ParseProbe decodes that output.
 * ParseRespawnFlags and ParseTranscript turn the texts into observations. Observe grades each
 * profile field per source, and WarningsFrom turns the non-matching rows into messages; Compare
 * chains the two.
 */
using System.Text.Json;
using PriroTec.AgentCli;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>Gozlemlenen bir secim. Model/Effort null ise o alan gozlenemedi.</summary>
public sealed record ProfileObservation(string? Model, string? Effort);

/// <summary>Profilin tek bir alanina dair karar. Expected/Observed biciminde wire
/// sozlesmesi olarak aktarilir; Status eslesti | sapma | olculemedi'dir.</summary>
public sealed record TurnProfileApplication(
    string Source, string Field, string Expected, string? Observed, string Status);

/// <summary>Bir turun profilini transcript ve state.json kanitindan geri okur.
/// Saf cozumleme ve karsilastirma.</summary>
public static class TurnProfileEvidence
{
    /// <summary>
    /// Relative path, meant to be joined to $HOME as ProbeScript does; turnId is inserted
    /// unchanged.
    /// </summary>
    public static string JobStateRelativePath(string turnId)
        => $".claude/jobs/{turnId}/state.json";

    /// <summary>Transkriptin ILK assistant girdisindeki model ve effort. Satir bazli:
    /// hasarli satir atlanir; model yoksa o alan olculemedi'dir.</summary>
    public static ProfileObservation? ParseTranscript(string jsonl)
    {
        if (string.IsNullOrWhiteSpace(jsonl))
            return null;
        // Lines are trimmed, so CRLF endings still parse.
        foreach (var raw in jsonl.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
                continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object || Str(root, "type") != "assistant")
                    continue;
                var model = root.TryGetProperty("message", out var message)
                            && message.ValueKind == JsonValueKind.Object
                    ? Str(message, "model") : null;
                // Scanning stops at the first assistant entry even if it has no model, so later
                // entries are never read. Effort comes from the top level, model from the nested
                // message object.
                return new ProfileObservation(model, Str(root, "effort"));
            }
            catch (JsonException)
            {
                // hasarli ya da baska bicimli satir; bir sonrakine bakilir
            }
        }
        return null;
    }

    /// <summary>state.json'daki respawnFlags'ten --model/--effort degerleri.</summary>
    public static ProfileObservation? ParseRespawnFlags(string stateJson)
    {
        if (string.IsNullOrWhiteSpace(stateJson))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(stateJson);
            // A missing or non-array respawnFlags leaves the whole source unmeasured, not just one
            // field.
            if (!doc.RootElement.TryGetProperty("respawnFlags", out var flags)
                || flags.ValueKind != JsonValueKind.Array)
                return null;
            // Non-string items become null placeholders so that positions stay aligned for
            // FlagValue.
            var items = flags.EnumerateArray()
                .Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : null).ToList();
            // ["--model","opus","--effort","high"] gives ("opus","high"). Only the separate-token
            // form is matched, so "--model=opus" leaves Model null.
            return new ProfileObservation(FlagValue(items, "--model"), FlagValue(items, "--effort"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Olcum tablosu: profilin model/effort'una karsi transcript ve respawnFlags.</summary>
    public static IReadOnlyList<TurnProfileApplication> Observe(
        TurnExecutionProfile profile,
        ProfileObservation? transcript,
        ProfileObservation? respawn)
    {
        // Rows come in fixed order, transcript before respawnFlags and model before effort, at
        // most four.
        var rows = new List<TurnProfileApplication>();
        Add("transcript", "model", profile.Model, transcript, o => o.Model);
        Add("transcript", "effort", profile.Effort, transcript, o => o.Effort);
        Add("respawnFlags", "model", profile.Model, respawn, o => o.Model);
        Add("respawnFlags", "effort", profile.Effort, respawn, o => o.Effort);
        return rows;

        void Add(string source, string field, string? expected, ProfileObservation? observation,
            Func<ProfileObservation, string?> pick)
        {
            // A blank profile field is not checked and produces no row.
            if (string.IsNullOrWhiteSpace(expected))
                return;
            var observed = observation is null ? null : pick(observation);
            // A missing source or field is olculemedi. Otherwise both sides go through BaseModelId
            // and compare ignoring case, so expected "opus" against observed "Opus[1m]" is
            // eslesti. Effort values get the same normalisation.
            var status = observation is null || observed is null
                ? "olculemedi"
                : string.Equals(BaseModelId(observed), BaseModelId(expected), StringComparison.OrdinalIgnoreCase)
                    ? "eslesti" : "sapma";
            rows.Add(new TurnProfileApplication(source, field, expected, observed, status));
        }
    }

    /// <summary>Sapma ve "olculemedi" satirlari; eslesenler uyari degil. Mesaj
    /// anahtarlari turn.warning.profile.application#deviation|unmeasured.</summary>
    public static IReadOnlyList<string> WarningsFrom(
        TurnExecutionProfile profile,
        IReadOnlyList<TurnProfileApplication> rows)
        => rows.Where(r => r.Status != "eslesti")
            .Select(r => r.Status == "olculemedi"
                ? ConductorMessages.Text("turn.warning.profile.application#unmeasured",
                    ("profile", profile.Name), ("field", r.Field), ("source", r.Source), ("expected", r.Expected))
                : ConductorMessages.Text("turn.warning.profile.application#deviation",
                    ("source", r.Source), ("field", r.Field), ("expected", r.Expected), ("observed", r.Observed)))
            .ToList();

    /// <summary>
    /// Returns an empty list when every checked field matched or nothing was checked.
    /// </summary>
    public static IReadOnlyList<string> Compare(
        TurnExecutionProfile profile,
        ProfileObservation? transcript,
        ProfileObservation? respawn)
        => WarningsFrom(profile, Observe(profile, transcript, respawn));

    /// <summary>"model" veya "model[1m]" ayni modeldir; koseli parantezli sonek
    /// karsilastirmadan once atilir.</summary>
    public static string BaseModelId(string value)
    {
        var trimmed = value.Trim();
        var bracket = trimmed.IndexOf('[');
        // The suffix is dropped only when "[" sits past index 0 and the value ends in "]". So
        // "model[1m]" gives "model", while "[1m]" and "model[1m" stay as trimmed.
        return bracket > 0 && trimmed.EndsWith(']') ? trimmed[..bracket] : trimmed;
    }

    /// <summary>Tek komut: state.json ve transcript'in ilk assistant satiri base64
    /// satirlari olarak. Biri ya da digeri yoksa ilgili cikti bos kalir.</summary>
    public static string ProbeScript(string stateRelative, string transcriptRelative)
    {
        // Paths travel base64-encoded and are decoded inside the shell, so their characters need
        // no quoting in the command text.
        var s = WslBridge.ToBase64(stateRelative);
        var t = WslBridge.ToBase64(transcriptRelative);
        // Each part prints one S: or T: line, and base64 -w0 keeps the payload on that line. A
        // missing file leaves only the prefix. grep matches the literal "type":"assistant", so an
        // entry written with spaces around the colon is not found.
        return $"sp=\"$HOME/$(echo {s} | base64 -d)\"; tp=\"$HOME/$(echo {t} | base64 -d)\"; "
               + "printf 'S:%s\\n' \"$( [ -f \"$sp\" ] && base64 -w0 < \"$sp\" )\"; "
               + "printf 'T:%s\\n' \"$( [ -f \"$tp\" ] && grep -m1 -F '\"type\":\"assistant\"' \"$tp\" | base64 -w0 )\"";
    }

    public static (string? StateJson, string? TranscriptJson) ParseProbe(string? stdout)
    {
        string? state = null, transcript = null;
        // Null stdout is read as empty. A later S: or T: line overwrites an earlier one, and other
        // lines are ignored.
        foreach (var raw in (stdout ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("S:", StringComparison.Ordinal))
                state = Decode(line[2..]);
            else if (line.StartsWith("T:", StringComparison.Ordinal))
                transcript = Decode(line[2..]);
        }
        return (state, transcript);
    }

    static string? Decode(string b64)
    {
        // An empty payload, which a missing file produces, becomes null, the same as an absent
        // line; invalid base64 also gives null.
        if (b64.Length == 0)
            return null;
        try
        {
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only string-valued properties count; numbers, objects and JSON null read as null.
    /// </summary>
    static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static string? FlagValue(List<string?> flags, string flag)
    {
        // Uses the first occurrence of the flag. A flag in last position has no value and gives
        // null.
        var i = flags.IndexOf(flag);
        return i < 0 || i + 1 >= flags.Count ? null : flags[i + 1];
    }
}
