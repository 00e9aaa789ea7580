/*
 * Reads and rewrites one integer property, cleanupPeriodDays, in a JSON settings file whose
 * directory comes from ClaudeConfigDirectory. Both public operations take a per-path lock and load
 * the raw bytes, setting aside a UTF-8 BOM and treating a missing or whitespace-only file as
 * absent. Locate then checks that the root is an object and records byte offsets of the braces,
 * the first top-level property and the target value. A write splices only the new number into the
 * original bytes, so other keys, comments and formatting stay as they were, and it saves only when
 * the bytes differ.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Settings;

/// <summary>
/// Sahibi olunmayan <c>settings.json</c>'daki tek bir bilinen anahtar icin okuma ve
/// yerinde degistirme; diger anahtarlar ve bicimleme korunur.
/// </summary>
public sealed class ClaudeUserSettingsFile
{
    /// <summary>
    /// Lookup handed to ClaudeConfigDirectory; ForCurrentUser passes
    /// Environment.GetEnvironmentVariable, but any function can be injected.
    /// </summary>
    private readonly Func<string, string> _environment;
    private readonly string _userProfile;

    public const string Key = "cleanupPeriodDays";
    public const int DefaultCleanupPeriodDays = 30;
    public const int MinCleanupPeriodDays = 1;
    public const string ConfigDirVariable = "CLAUDE_CONFIG_DIR";
    public const string DefaultConfigDirName = ".claude";
    public const string FileName = "settings.json";
    public const string UnreadableCode = "claude.settings.unreadable";
    public const string UnwritableCode = "claude.settings.unwritable";
    public const string InvalidDaysCode = "claude.settings.cleanup.days.invalid";

    public ClaudeUserSettingsFile(Func<string, string> environment, string userProfile)
    {
        _environment = environment;
        _userProfile = userProfile;
    }

    public static ClaudeUserSettingsFile ForCurrentUser()
        => new(Environment.GetEnvironmentVariable, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    /// <summary>
    /// Rebuilt on every access, so a changed environment value or profile yields a different path
    /// on the next call.
    /// </summary>
    public string SettingsPath => Path.Combine(new ClaudeConfigDirectory(_environment, _userProfile).Path, FileName);

    // ---- okuma ------------------------------------------------------------
    public ClaudeCleanupPeriodReading ReadCleanupPeriod()
    {
        var path = SettingsPath;
        // The lock object is shared by every instance for the same path because Gates is static;
        // it serializes only callers inside this process.
        lock (Gate(path))
        {
            var content = Load(path);
            if (content is null) return new(path, "unset", null, null);
            var found = Locate(content.Body, path);
            // A file without the key reads as "unset", the same as a missing file.
            return found.Value is { } value ? Reading(path, value) : new(path, "unset", null, null);
        }
    }

    // ---- YAZMA ------------------------------------------------------------
    public ClaudeCleanupPeriodReading WriteCleanupPeriod(long days)
    {
        // Taking a long lets values above int.MaxValue be rejected instead of wrapping; 0 and
        // negatives fail the lower bound.
        if (days < MinCleanupPeriodDays || days > int.MaxValue)
            throw InvalidDays(days.ToString(CultureInfo.InvariantCulture));
        var path = SettingsPath;
        var number = days.ToString(CultureInfo.InvariantCulture);
        lock (Gate(path))
        {
            var content = Load(path);
            // With no usable file, a fresh object is written using two-space indentation and the
            // platform newline.
            var raw = content is null
                ? Encoding.UTF8.GetBytes($"{{{Environment.NewLine}  \"{Key}\": {number}{Environment.NewLine}}}{Environment.NewLine}")
                : Splice(content, Locate(content.Body, path), number);

            // Icerik degismediyse dosyaya dokunulmaz.
            if (content is null || !raw.SequenceEqual(content.Raw)) Save(path, raw);
            // The cast cannot truncate because the range was checked above.
            return new(path, "set", (int)days, number);
        }
    }

    public static ConductorException InvalidDays(string received) => ConductorException.Rejected(
        InvalidDaysCode,
        $"'{received}' gecersiz {Key}: en az {MinCleanupPeriodDays} olan tam gun sayisi olmali (0 Claude Code dogrulamasindan gecmez).");

    private static object Gate(string path) => Gates.GetOrAdd(path, static _ => new object());

    /// <summary>
    /// Only a Number token that fits Int32 and is at least 1 counts as set: 30 gives set, while 0,
    /// 1.5, "30" or 3000000000 give invalid with their raw text kept.
    /// </summary>
    private static ClaudeCleanupPeriodReading Reading(string path, LocatedValue value)
        => value.Kind is JsonTokenType.Number && value.Int32 is { } days && days >= MinCleanupPeriodDays
            ? new(path, "set", days, value.Raw)
            : new(path, "invalid", null, value.Raw);

    // ---- dosya -------------------------------------------------------------
    private static FileContent? Load(string path)
    {
        byte[] raw;
        try
        {
            if (!File.Exists(path)) return null;
            raw = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw ReadFailed(path, ex);
        }
        // Offsets found later are relative to the body after the BOM; the BOM bytes are copied
        // back unchanged when splicing.
        var bom = raw.AsSpan().StartsWith(Utf8Bom) ? Utf8Bom.Length : 0;
        var body = raw.AsMemory(bom);
        // A whitespace-only file is treated like a missing one, so a write replaces it with a
        // fresh object.
        return body.Span.Trim(" \t\r\n"u8).IsEmpty ? null : new(raw, bom);
    }

    private static void Save(string path, byte[] content)
    {
        try { AtomicFile.Write(path, stream => stream.Write(content, 0, content.Length)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw WriteFailed(path, ex); }
    }

    internal static ConductorException ReadFailed(string path, Exception ex) => ConductorException.Instrument(
        UnreadableCode, $"'{path}' okunamadi: {ex.Message}", ex, Unreadable(path, "read", ex.Message, null));

    internal static ConductorException WriteFailed(string path, Exception ex) => ConductorException.Instrument(
        UnwritableCode, $"'{path}' yazilamadi: {ex.Message}", ex,
        ErrorParams.Of(("path", path), ("error", ex.Message)));

    private static IReadOnlyDictionary<string, object?> Unreadable(string path, string reason, string? error, string? kind)
        => ErrorParams.Of(("path", path), ("reason", reason), ("error", error), ("kind", kind));

    // ---- yerinde degistirme -------------------------------------------------
    private static Located Locate(ReadOnlyMemory<byte> body, string path)
    {
        try
        {
            // The full parse validates the whole document and the root kind before the reader
            // scan, so malformed JSON or a non-object root throws before anything is written.
            using (var document = JsonDocument.Parse(body, DocumentOptions))
                if (document.RootElement.ValueKind is not JsonValueKind.Object)
                    throw ConductorException.Instrument(
                        UnreadableCode,
                        $"'{path}' kok degeri nesne degil ({document.RootElement.ValueKind}); dosyaya dokunulmadi.",
                        null, Unreadable(path, "root", null, document.RootElement.ValueKind.ToString()));

            var reader = new Utf8JsonReader(body.Span, ReaderOptions);
            // The first token is the opening brace; its offset becomes Open.
            reader.Read();
            var open = (int)reader.TokenStartIndex;
            int? first = null;
            LocatedValue? value = null;
            // Only top-level names are visited, because Skip jumps over nested values; the loop
            // stops at the closing brace, whose offset becomes Close.
            while (reader.Read() && reader.TokenType is JsonTokenType.PropertyName)
            {
                first ??= (int)reader.TokenStartIndex;
                // Compares the unescaped name, so an escaped spelling of the key also matches;
                // with duplicate keys the last occurrence wins.
                var hit = reader.ValueTextEquals(Key);
                reader.Read();
                var start = (int)reader.TokenStartIndex;
                var kind = reader.TokenType;
                // Fractions, exponents and values outside Int32 give null here, which Reading
                // reports as invalid.
                int? number = kind is JsonTokenType.Number && reader.TryGetInt32(out var parsed) ? parsed : null;
                // For objects and arrays Skip moves to the matching end token, so BytesConsumed
                // marks the end of the whole value; primitives stay put.
                reader.Skip();
                var end = (int)reader.BytesConsumed;
                // Example: in {"cleanupPeriodDays": 7} the value starts at offset 22 and ends at
                // 23, giving length 1 and raw "7".
                if (hit) value = new(start, end - start, kind, number, Encoding.UTF8.GetString(body.Span[start..end]));
            }
            return new(open, (int)reader.TokenStartIndex, first, value);
        }
        catch (JsonException ex)
        {
            throw ConductorException.Instrument(
                UnreadableCode, $"'{path}' gecerli JSON degil: {ex.Message}; dosyaya dokunulmadi.", ex,
                Unreadable(path, "json", ex.Message, null));
        }
    }

    private static byte[] Splice(FileContent content, Located located, string number)
    {
        var body = content.Body.Span;
        var bom = content.Raw.AsSpan(0, content.BomLength);
        var numberBytes = Encoding.UTF8.GetBytes(number);
        if (located.Value is { } current)
        {
            var output = new List<byte>();
            foreach (var item in bom) output.Add(item);
            foreach (var item in body[..current.Start]) output.Add(item);
            output.AddRange(numberBytes);
            foreach (var item in body[(current.Start + current.Length)..]) output.Add(item);
            return output.ToArray();
        }

        var entry = Encoding.UTF8.GetBytes($"\"{Key}\": {number}");
        if (located.FirstProperty is { } firstProperty)
        {
            var start = firstProperty;
            while (start > located.Open + 1 && body[start - 1] is 9 or 10 or 13 or 32) start--;
            var indent = body[start..firstProperty];
            var output = new List<byte>();
            foreach (var item in bom) output.Add(item);
            foreach (var item in body[..firstProperty]) output.Add(item);
            output.AddRange(entry);
            output.Add((byte)',');
            foreach (var item in indent) output.Add(item);
            foreach (var item in body[firstProperty..]) output.Add(item);
            return output.ToArray();
        }

        // Empty object: newline style follows the file, CRLF if any is present, else LF; bytes
        // between the braces are replaced, so {} becomes {\n  "cleanupPeriodDays": 30\n}.
        var inline = body.IndexOf("\r\n"u8) >= 0 ? "\r\n"u8 : "\n"u8;
        var inlineOutput = new List<byte>();
        foreach (var item in bom) inlineOutput.Add(item);
        foreach (var item in body[..(located.Open + 1)]) inlineOutput.Add(item);
        foreach (var item in inline) inlineOutput.Add(item);
        foreach (var item in "  "u8) inlineOutput.Add(item);
        inlineOutput.AddRange(entry);
        foreach (var item in inline) inlineOutput.Add(item);
        foreach (var item in body[located.Close..]) inlineOutput.Add(item);
        return inlineOutput.ToArray();
    }

    /// <summary>
    /// Raw keeps the BOM so the unchanged check in WriteCleanupPeriod compares complete file bytes.
    /// </summary>
    private sealed record FileContent(byte[] Raw, int BomLength)
    {
        public ReadOnlyMemory<byte> Body => Raw.AsMemory(BomLength);
    }

    /// <summary>
    /// Open and Close are offsets of the braces within the BOM-less body; FirstProperty is null for
    /// an object with no properties.
    /// </summary>
    private sealed record Located(int Open, int Close, int? FirstProperty, LocatedValue? Value);
    private sealed record LocatedValue(int Start, int Length, JsonTokenType Kind, int? Int32, string Raw);

    private static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];
    /// <summary>
    /// Reader and document options both skip comments and allow trailing commas, so the validating
    /// parse and the offset scan accept the same files.
    /// </summary>
    private static readonly JsonReaderOptions ReaderOptions = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    private static readonly JsonDocumentOptions DocumentOptions = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    /// <summary>
    /// Paths differing only in letter case share one lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.OrdinalIgnoreCase);
}
