/*
 * Reads LM Studio server logs under the user profile without locking them. Mark records the newest
 * log, its current length and the set of existing log paths. ReadSince later reads only bytes
 * appended to that file after the recorded length, plus any log files created since, and keeps the
 * lines a predicate accepts. Mark must therefore be called before the activity being watched and
 * ReadSince or ReadAllocFailures after it. Missing, shrunk, unchanged or unreadable logs come back
 * as an unobserved span with a gap code instead of an exception.
 */
using System.Text;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// LM Studio sunucu günlüklerinin salt okur okuyucusu: bir işaretten sonra yazılan satırları süzer.
/// </summary>
public static class EngineLogReader
{
    /// <summary>
    /// Kanal denetiminde dosyanın sonundan okunan en fazla bayt.
    /// </summary>
    public const int ChannelProbeBytes = 400_000;

    /// <summary>
    /// Only ReadAllocFailures applies this cut; ReadSince returns whole lines.
    /// </summary>
    public const int MaxLineLength = 160;

    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lmstudio", "server-logs");

    /// <summary>Yazma sırasına göre en yeni günlük dosyası; dizin yoksa <c>null</c>.</summary>
    public static string? NewestLog(string? root = null)
    {
        var dir = root ?? DefaultRoot;
        if (!Directory.Exists(dir)) return null;
        // InWriteOrder sorts oldest first, so the last element is the most recently written file.
        return InWriteOrder(ListLogs(dir)).LastOrDefault()?.FullName;
    }

    /// <summary>
    /// Ties on write time are broken by directory, then by shorter name, then by ordinal name, so
    /// the order is deterministic. For example, "a.log" sorts before "ab.log" when both carry the
    /// same timestamp.
    /// </summary>
    internal static IOrderedEnumerable<FileInfo> InWriteOrder(IEnumerable<FileInfo> files) =>
        files.OrderBy(f => f.LastWriteTimeUtc)
             .ThenBy(f => f.DirectoryName, StringComparer.Ordinal)
             .ThenBy(f => f.Name.Length)
             .ThenBy(f => f.Name, StringComparer.Ordinal);

    /// <summary>
    /// Günlüğün son <see cref="ChannelProbeBytes"/> baytında <see cref="DebugMarker"/> satırı var mı.
    /// </summary>
    public static bool IsAllocChannelOpen(string? logPath)
    {
        if (string.IsNullOrWhiteSpace(logPath) || !File.Exists(logPath)) return false;
        try
        {
            using var stream = OpenShared(logPath);
            // Only the tail is scanned. For a 1,000,000-byte file, reading starts at byte 600,000,
            // so a marker written earlier than that is not found.
            if (stream.Length > ChannelProbeBytes) stream.Seek(stream.Length - ChannelProbeBytes, SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd().Contains(DebugMarker, StringComparison.Ordinal);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>Günlük dosyasının şimdiki uzunluğu; dosya yoksa ya da okunamazsa <c>null</c>.</summary>
    public static long? Offset(string? logPath)
    {
        if (string.IsNullOrWhiteSpace(logPath) || !File.Exists(logPath)) return null;
        // This gives the same value Mark stores as the offset of its newest file.
        try { return new FileInfo(logPath).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public const string DebugMarker = "[DEBUG]";

    public static IReadOnlyList<string> AllocFailureMarkers { get; } =
        ["cudaMalloc failed", "alloc_tensor_range: failed to allocate", "ggml_gallocr_reserve_n_impl: failed to allocate", "graph_reserve: failed to allocate"];

    /// <summary>
    /// Şimdiki günlük durumunun işareti: en yeni dosya, o andaki uzunluğu ve var olan tüm dosyalar.
    /// </summary>
    public static EngineLogMark Mark(string? root = null)
    {
        var dir = root ?? DefaultRoot;
        var files = ListLogs(dir);
        var newest = InWriteOrder(files).LastOrDefault();
        // The newest file's offset is 0 when there is none. The known-file set ignores case.
        return new(dir, newest?.FullName, newest?.Length ?? 0, files.Select(f => f.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// İşaretten sonra yazılan bellek ayırma hatası satırları, <see cref="MaxLineLength"/> uzunluğa kısaltılmış olarak.
    /// </summary>
    public static EngineLogSpan ReadAllocFailures(EngineLogMark mark)
    {
        var span = ReadSince(mark, l => AllocFailureMarkers.Any(m => l.Contains(m, StringComparison.Ordinal)));
        // A 200-character line keeps only its first 160 characters.
        return span with { Lines = [.. span.Lines.Select(l => l.Length <= MaxLineLength ? l : l[..MaxLineLength])] };
    }

    public static EngineLogSpan ReadSince(EngineLogMark mark, Func<string, bool> match)
    {
        var segments = new List<(string Path, long Offset)>();
        if (mark.Path is not null)
        {
            long length;
            try
            {
                var fileInfo = new FileInfo(mark.Path);
                if (!fileInfo.Exists) return EngineLogSpan.Unobserved(EngineLogGaps.FileRemoved);
                length = fileInfo.Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return EngineLogSpan.Unobserved(EngineLogGaps.Unreadable); }
            // A file shorter than the mark cannot be read from the old offset. A file of equal
            // length adds no segment.
            if (length < mark.Offset) return EngineLogSpan.Unobserved(EngineLogGaps.FileTruncated);
            if (length > mark.Offset) segments.Add((mark.Path, mark.Offset));
        }
        // Files created after the mark are read from their start, oldest first, after the marked
        // file. Known files other than the marked path are never reread, even if they grew.
        segments.AddRange(InWriteOrder(ListLogs(mark.Root).Where(f => !mark.Known.Contains(f.FullName))).Select(f => (f.FullName, 0L)));
        // Nothing to read means either no log existed at mark time or the marked log has not
        // grown.
        if (segments.Count == 0) return EngineLogSpan.Unobserved(mark.Path is null ? EngineLogGaps.NoLog : EngineLogGaps.NotGrown);
        // Materialising the lines inside the try matters because ReadLines is lazy. I/O errors
        // thrown during enumeration surface here and become an Unreadable gap.
        try { return EngineLogSpan.Of([.. ReadLines(segments).Where(match)]); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return EngineLogSpan.Unobserved(EngineLogGaps.Unreadable); }
    }

    private static IEnumerable<string> ReadLines(IReadOnlyList<(string Path, long Offset)> segments)
    {
        // One decoder and one line buffer serve every segment in turn. Lines end at '\n' and are
        // trimmed, which also drops a trailing '\r'.
        var decoder = Encoding.UTF8.GetDecoder();
        var bytes = new byte[64 * 1024];
        // Sizing the char buffer to the maximum count for a full byte buffer keeps GetChars from
        // overflowing it.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
        var line = new StringBuilder();
        foreach (var (path, offset) in segments)
        {
            FileStream stream;
            try { stream = OpenShared(path); }
            catch (FileNotFoundException) { continue; } // dosya bu arada silindi
            using (stream)
            {
                // Math.Min keeps the seek inside the file if it shrank after ReadSince checked its
                // length.
                if (offset > 0) stream.Seek(Math.Min(offset, stream.Length), SeekOrigin.Begin);
                int count;
                while ((count = stream.Read(bytes, 0, bytes.Length)) > 0)
                {
                    var n = decoder.GetChars(bytes, 0, count, chars, 0);
                    for (var i = 0; i < n; i++)
                        if (chars[i] == '\n') { yield return line.ToString().Trim(); line.Clear(); }
                        else line.Append(chars[i]);
                }
            }
        }
        // This emits text after the last newline, which would otherwise be lost.
        if (line.Length > 0) yield return line.ToString().Trim();
    }

    private static List<FileInfo> ListLogs(string dir)
    {
        if (!Directory.Exists(dir)) return [];
        // Subdirectories are searched too. Any listing error yields an empty list, as a missing
        // directory does.
        try { return [.. Directory.EnumerateFiles(dir, "*.log", SearchOption.AllDirectories).Select(p => new FileInfo(p))]; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Sharing read-write and delete lets the server keep writing to, or removing, the file while
    /// it is read.
    /// </summary>
    private static FileStream OpenShared(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
}

/// <param name="Path">
/// İşaret anındaki en yeni günlük dosyası; dosya yoksa <c>null</c>.
/// Dosya sonradan kısalırsa <see cref="EngineLogGaps.FileTruncated"/> verilir.
/// </param>
public sealed record EngineLogMark(string Root, string? Path, long Offset, IReadOnlySet<string> Known);

/// <summary>
/// Eşleşen günlük satırları ya da gözlem yapılamadığında <see cref="Gap"/> gerekçesi.
/// </summary>
public sealed record EngineLogSpan(IReadOnlyList<string> Lines, string? Gap)
{
    /// <summary>
    /// Observed is true even when Lines is empty, meaning the log was read and nothing matched.
    /// </summary>
    public bool Observed => Gap is null;

    public static EngineLogSpan Of(IReadOnlyList<string> lines) => new(lines, null);

    /// <summary>
    /// Unobserved spans always carry an empty line list.
    /// </summary>
    public static EngineLogSpan Unobserved(string gap) => new([], gap);
}

public static class EngineLogGaps
{
    public const string NoLog = "kayit-yok";
    public const string NotGrown = "buyumedi";
    public const string FileRemoved = "dosya-silindi";
    public const string FileTruncated = "dosya-kisaldi";
    public const string Unreadable = "okunamadi";

    /// <summary>
    /// All holds the five gap codes above.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [NoLog, NotGrown, FileRemoved, FileTruncated, Unreadable];
}
