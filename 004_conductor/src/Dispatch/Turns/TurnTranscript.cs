using System.Text;
using PriroTec.AgentCli;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Reads ANOTHER agent's live Claude Code session records, for the watchdog's transcript signal.
/// The transcript IS the liveness ground: a held turn must be treated as lost only when the shift's
/// own records stopped moving, not when the holder's model went quiet. Claude Code writes a
/// session's records to
/// <c>~/.claude/projects/&lt;cwd with every '.', '/', ':' and '\' as '-'&gt;/&lt;session id&gt;.jsonl</c>,
/// one JSON record per line. The slug rule and the file are forward-carried, so a host that stops
/// writing them empties the measure rather than faking a streak.
///
/// The orchestrator's own file resolves locally, and a peer resolves on the peer host the bridge
/// already reaches. A host the bridge does not already carry authority over (another machine)
/// answers nothing and the caller contributes no transcript signal that cycle.
/// </summary>
public static class TurnTranscript
{
    /// <summary>The per-profile root, repo-relative so it composes under any HOME a host reports.</summary>
    public const string RootRelative = ".claude/projects";

    // Uzak kabukta $rel'in (".claude/..." ile baslar) yolu: claude'un kurali, CLAUDE_CONFIG_DIR ya da ~/.claude.
    private const string ConfigPathOfRel = "${CLAUDE_CONFIG_DIR:-$HOME/.claude}/${rel#.claude/}";

    /// <summary>The reported size when the file is absent: less than every real byte count, so the
    /// first sighting of a file that does appear is read as growth rather than colliding with the
    /// nothing-to-compare-yet sentinel.</summary>
    public const long Missing = -1;

    /// <summary>The framing lines of the single-call probe, each on its own start to tell a missing
    /// file from one whose content happens to share its first line.</summary>
    public const string ReadMarker = "T:";

    /// <summary>The framing line for a missing file. Distinct from an empty read so unmeasurable
    /// (the caller alarms) is not the same fact as quiet.</summary>
    public const string MissingMarker = "M:";

    /// <summary>The framing line for one named transcript in a whole-directory read. Carried as the
    /// basename so the assembly keys the record set without a second round trip to learn names.</summary>
    public const string FileMarker = "F:";

    /// <summary>The repo-relative POSIX path for a session's transcript, from its cwd and session id.</summary>
    public static string RelativePathFor(string cwd, string sessionId)
        => $"{RootRelative}/{SlugOf(cwd)}/{sessionId}.jsonl";

    /// <summary>The project-slug rule: every dot, slash, colon and backslash becomes a dash, so a work
    /// path, its extended form, a dotted home directory's join and a UNC share each land on one directory.</summary>
    public static string SlugOf(string cwd)
    {
        var sb = new StringBuilder((cwd ?? "").Length);
        foreach (var c in cwd ?? "")
            sb.Append(c is '.' or '/' or ':' or '\\' ? '-' : c);
        return sb.ToString();
    }

    /// <summary>
    /// One bash invocation probing every path, answering one size per line in input order.
    /// </summary>
    /// <remarks>
    /// The paths ride in base64-encoded and are decoded straight into the loop's input, so no path
    /// byte is reinterpreted by the shell. Each answer is the byte count, or <c>-1</c> when the file
    /// is absent; the assembly pairs them to paths positionally, so a missing file can never shift
    /// the rest of the batch.
    /// </remarks>
    public static string ProbeScript(IEnumerable<string> relativePaths)
    {
        var list = WslBridge.ToBase64(string.Join("\n", relativePaths) + "\n"); // son satir da okunsun
        return $"echo {list} | base64 -d | while IFS= read -r rel; do " +
               "p=\"" + ConfigPathOfRel + "\"; " + $"if [ -f \"$p\" ]; then wc -c < \"$p\" | tr -d ' '; else echo -1; fi; done";
    }

    /// <summary>The local probe: one size per path in input order.</summary>
    public static IReadOnlyList<long> ProbeLocal(string home, IEnumerable<string> relativePaths) =>
        relativePaths.Select(rel =>
        {
            var path = Path.Combine(home, rel.Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(path) ? new FileInfo(path).Length : Missing;
        }).ToList();

    /// <summary>
    /// Reads a transcript from its bookmark and feeds it into the running digest. The file is opened
    /// shared with read/write/delete access because Claude Code holds it open appending for the whole
    /// session; a delete-defeating mode would let this reader block the very writer it observes.
    /// </summary>
    internal static (string Status, long Bytes) ReadLocal(string home, string relativePath,
        TurnTranscriptDigest digest)
    {
        var path = Path.Combine(home, relativePath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(path))
        {
            digest.Reset();
            return ("missing", 0L);
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        if (!digest.Matches(stream.Length, (at, count) => ReadAt(stream, at, count)))
            digest.Reset();
        stream.Seek(digest.Offset, SeekOrigin.Begin);
        digest.Consume(stream);
        return ("read", stream.Position);
    }

    private static byte[] ReadAt(Stream stream, long at, int count)
    {
        var buffer = new byte[count];
        stream.Seek(at, SeekOrigin.Begin);
        stream.ReadExactly(buffer);
        return buffer;
    }

    /// <summary>
    /// Feeds an already-materialised transcript (the provider seam's path) through the same digest
    /// as the file reader: an append-only prefix is extended over just the new byte range, anything
    /// else resets. Returns the observation: the text's byte length.
    /// </summary>
    internal static long ReadText(string text, TurnTranscriptDigest digest)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        if (!digest.Matches(bytes.Length, (at, count) => bytes.AsSpan((int)at, count).ToArray()))
            digest.Reset();
        digest.Consume(new MemoryStream(bytes, (int)digest.Offset, bytes.Length - (int)digest.Offset,
            writable: false));
        return bytes.Length;
    }

    /// <summary>The single-call transcript read for one path: the framing line and any content in one
    /// invocation. The path rides in base64-encoded; a missing file frames as missing rather than
    /// failing the call. Emits the content VERBATIM.</summary>
    public static string ReadScript(string relativePath)
    {
        var path = WslBridge.ToBase64(relativePath);
        return $"rel=$(echo {path} | base64 -d); p=\"" + ConfigPathOfRel + "\"; " +
               $"if [ -f \"$p\" ]; then echo {ReadMarker}; cat \"$p\"; else echo {MissingMarker}; fi";
    }

    /// <summary>The parsed probe output: a transcript framed as read, or as absent. Anything the
    /// probe did not answer is an <c>unmeasured</c>: the caller never turns that into a tick.
    /// <para>An empty read is a REAL reading of an existing, empty file, and the two are
    /// deliberately not conflated. A read framing line answers Read("") even if the remote stdout
    /// was ONLY the framing line without its trailing newline.</para>
    /// </summary>
    /// <remarks>Content rides VERBATIM, framing line stripped.</remarks>
    public static TurnTranscriptRead ParseRead(string stdout)
    {
        var all = stdout ?? "";
        var nl = all.IndexOf('\n');
        var marker = (nl < 0 ? all : all[..nl]).Trim();
        return marker switch
        {
            ReadMarker => new TurnTranscriptRead("read", nl < 0 ? "" : all[(nl + 1)..]),
            MissingMarker => new TurnTranscriptRead("missing"),
            _ => new TurnTranscriptRead("unmeasured",
                Failure: ConductorMessages.Text("turn.transcript.read#no.marker")),
        };
    }

    /// <summary>The per-profile directory that holds a session's subagent transcripts, from the same
    /// slug and session id that name the main transcript.</summary>
    public static string SubagentsRelativeFor(string cwd, string sessionId)
        => $"{RootRelative}/{SlugOf(cwd)}/{sessionId}/subagents";

    /// <summary>The direct host's subagent-directory read: every <c>*.jsonl</c> directly inside it, by
    /// name and VERBATIM text, in ascending file-name order. A missing directory, and one that exists
    /// but holds no transcripts, are distinct readings.</summary>
    public static TurnTranscriptFiles ReadLocalSubagents(string home, string relativeDir)
    {
        var dir = Path.Combine(home, relativeDir.Replace('/', Path.DirectorySeparatorChar));
        if (!Directory.Exists(dir))
            return new TurnTranscriptFiles("missing", Array.Empty<TurnTranscriptFile>());
        var files = new List<TurnTranscriptFile>();
        foreach (var path in Directory.EnumerateFiles(dir, "*.jsonl").Order(StringComparer.Ordinal))
        {
            // Shared with read/write/delete for exactly the reason the transcript read shares:
            // Claude Code holds these open while it appends to them.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            files.Add(new TurnTranscriptFile(Path.GetFileName(path), reader.ReadToEnd()));
        }
        return new TurnTranscriptFiles("read", files);
    }

    /// <summary>The single-call whole-directory read for the remote host: one invocation carries every
    /// file, framed by name and emitted VERBATIM, so the local end reconstructs the same named set
    /// without a round trip per file. The path rides in base64-encoded. A missing directory frames
    /// as missing; a shell glob with no match frames nothing under a read.</summary>
    public static string SubagentsReadScript(string relativeDir)
    {
        var path = WslBridge.ToBase64(relativeDir);
        return $"rel=$(echo {path} | base64 -d); d=\"" + ConfigPathOfRel + "\"; " +
               $"if [ -d \"$d\" ]; then echo {ReadMarker}; for f in \"$d\"/*.jsonl; do [ -f \"$f\" ] || continue; " +
               $"echo \"{FileMarker}$(basename \"$f\")\"; cat \"$f\"; echo; done; else echo {MissingMarker}; fi";
    }

    /// <summary>Parses the whole-directory read back into the named transcripts. A file's content
    /// rides from its own file-marker line to the next, each line rejoined with a newline.</summary>
    public static TurnTranscriptFiles ParseSubagentsRead(string stdout)
    {
        var lines = (stdout ?? "").Split('\n');
        var first = lines[0].Trim();
        if (first == MissingMarker)
            return new TurnTranscriptFiles("missing", Array.Empty<TurnTranscriptFile>());
        if (first != ReadMarker)
            return new TurnTranscriptFiles("unmeasured", Array.Empty<TurnTranscriptFile>(),
                Failure: ConductorMessages.Text("turn.transcript.subagents.read#no.marker"));
        var files = new List<TurnTranscriptFile>();
        string? name = null;
        var body = new StringBuilder();
        foreach (var line in lines.Skip(1))
        {
            if (line.StartsWith(FileMarker, StringComparison.Ordinal))
            {
                if (name is not null) files.Add(new TurnTranscriptFile(name, body.ToString()));
                name = line[FileMarker.Length..].TrimEnd('\r');
                body.Clear();
            }
            else if (name is not null)
                body.Append(line).Append('\n');
        }
        if (name is not null) files.Add(new TurnTranscriptFile(name, body.ToString()));
        return new TurnTranscriptFiles("read", files);
    }

    /// <summary>Parses a probe's output back into one size per expected path, or null when the answer
    /// is not a complete, measured set: an unmatched count or a non-number reads as an
    /// <c>unmeasured</c> cycle, never as a stale or empty transcript.</summary>
    public static IReadOnlyList<long>? ParseProbe(string stdout, int expected)
    {
        var lines = (stdout ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lines.Count != expected) return null;
        var sizes = new List<long>(expected);
        foreach (var l in lines)
        {
            if (!long.TryParse(l, out var n)) return null;
            sizes.Add(n);
        }
        return sizes;
    }
}

/// <summary>The outcome of reading one session transcript whole: the full text verbatim, or
/// content-unmeasurable.</summary>
public sealed record TurnTranscriptRead(string Status, string? Text = null, string? Failure = null);

/// <summary>One per-profile subagent transcript read whole: its file name and its text verbatim.</summary>
public sealed record TurnTranscriptFile(string Name, string Text);

/// <summary>The outcome of reading a session's subagent-transcript directory whole: the named set, an
/// empty set, a missing directory, or content-unmeasurable.</summary>
public sealed record TurnTranscriptFiles(string Status,
    IReadOnlyList<TurnTranscriptFile> Files, string? Failure = null);

/// <summary>
/// The bounded per-process read state: one digest per session path behind its own single-flight
/// gate, so concurrent cycles over one transcript queue and answer off one digest while unrelated
/// profiles walk in parallel. Entries evict least-recently-touched past the capacity; an unobserved
/// path costs one fresh digest. A failed read resets its digest.
/// </summary>
internal sealed class TurnTranscriptCache
{
    private readonly int capacity;
    private readonly Func<ITurnTranscriptRecords> newRecords;
    private readonly Dictionary<string, Slot> slots = new(StringComparer.Ordinal);
    private long ticks;

    public TurnTranscriptCache(Func<ITurnTranscriptRecords> newRecords, int capacity = 32)
    {
        this.newRecords = newRecords;
        this.capacity = capacity;
    }

    public int Count { get { lock (slots) return slots.Count; } }

    public async Task<T> WithDigestAsync<T>(string key, Func<TurnTranscriptDigest, Task<T>> read,
        CancellationToken ct, Func<ITurnTranscriptRecords>? records = null)
    {
        Slot slot;
        lock (slots)
        {
            if (!slots.TryGetValue(key, out slot!))
            {
                slot = new Slot(records ?? newRecords);
                slots[key] = slot;
            }
            slot.LastUsed = ++ticks;
            while (slots.Count > capacity)
                slots.Remove(slots.MinBy(s => s.Value.LastUsed).Key);
        }
        await slot.Gate.WaitAsync(ct);
        try
        {
            return await read(slot.Digest);
        }
        catch
        {
            slot.Digest.Reset();
            throw;
        }
        finally
        {
            slot.Gate.Release();
        }
    }

    private sealed class Slot
    {
        public readonly SemaphoreSlim Gate = new(1, 1);
        public readonly TurnTranscriptDigest Digest;
        public long LastUsed;

        public Slot(Func<ITurnTranscriptRecords> newRecords) => Digest = new TurnTranscriptDigest(newRecords);
    }
}
