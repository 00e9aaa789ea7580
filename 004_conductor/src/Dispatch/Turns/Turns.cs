using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace PriroTec.Conductor.Dispatch.Turns;
// The body of a turn is its transcript: the session file under
// xxxx_code/acp_turns/ that accumulates every run of the thread
// it was spawned on. DispatchResult names the file three
// equivalent ways -- ThreadId, SessionId, TurnId -- and carries
// no content, so every reader below has to take the path itself.
public sealed record TurnTranscriptReading(
    string Status,
    string RelativePath = null,
    long? Bytes = null,
    string Failure = null);
// The aggregate over a decoded transcript. A full accounting read
// computes Counts over every event; the compact read computes the
// shape of a question's answer -- ProblemTotal, LastStopReason and
// LastEvents from the matched event, and nothing else. A field the
// shape did not compute is null, not empty: null means not
// computed, empty means computed and found.
public sealed record TurnEventSummary(
    int Total,
    IReadOnlyList<TurnEventCount> Counts,
    string LastStopReason,
    IReadOnlyList<TurnEvent> LastEvents,
    IReadOnlyList<TurnEvent> Problems,
    int ProblemTotal,
    int RecordCount,
    int UnparsedLines,
    string ReadWith);
// One page of a turn transcript's events. The persisted session file,
// or its absence, outranks the message captured from the outcome:
// the captured message may still be forming, and often stands in
// for a file that never landed. Snapshot reads pass no hints;
// [conductor_transcript] passes them, beside the shape that drew
// the page, because those words differ per shape.
public sealed record TurnEventPage(
    string TurnId,
    TurnTranscriptReading Transcript,
    int Total,
    string Showing,
    int? NextCursor,
    IReadOnlyList<TurnEvent> Events,
    IReadOnlyList<TurnEventCount> Counts,
    string LastStopReason,
    string Message,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string> Hints = null);
// A turn's whole transcript, reduced one line at a time. The event
// records live in ITurnTranscriptRecords, which the caller supplies:
// the difference between a turn whose result is the whole session
// and one whose result is the handful of events that mattered.
internal sealed class TurnTranscriptDigest
{
    private readonly Func<ITurnTranscriptRecords> newRecords;
    private const int ChunkBytes = 64 * 1024;
    private ITurnTranscriptRecords records;
    // Where the scan stopped: owesNewline marks a last line that read to
    // end of file without a newline; lastLineStart, lastLineLength and
    // lastLineHash describe the last line consumed, whose SHA-256 digest
    // is compared against the current file to tell an append from a
    // rewrite
    private int lineNumber;
    private long lastLineStart;
    private int lastLineLength;
    private byte[] lastLineHash;
    private bool owesNewline;
    public TurnTranscriptDigest(Func<ITurnTranscriptRecords> newRecords)
    {
        this.newRecords = newRecords;
        records = newRecords();
        lastLineHash = [];
    }
    // The byte offset this digest has consumed through: every byte below
    // it is inside a line already read, every byte at or above it is
    // the scan's to read
    public long Offset { get; private set; }
    // The lines this scan decoded and fed since it last started over or
    // was restored.
    public int ParsedLines { get; private set; }
    // A transcript already decoded from a body in hand. The records
    // kind is the one the caller made.
    public static TurnTranscriptSnapshot Of(string jsonl, Func<ITurnTranscriptRecords> newRecords)
    {
        var digest = new TurnTranscriptDigest(newRecords);
        var bytes = System.Text.Encoding.UTF8.GetBytes(jsonl ?? "");
        digest.Consume(new MemoryStream(bytes, writable: false));
        return digest.Snapshot(bytes.Length);
    }
    // Whether the file is still this scan's. Appends extend it and the
    // scan carries on; anything else -- shrinking, or a changed line at
    // the boundary -- means the file changed underneath it, so the scan
    // begins again rather than carrying a transcript of a different file
    public bool Matches(long length, Func<long, int, byte[]> readAt)
    {
        if (length < Offset) return false;                   // the file shrank
        if (lastLineHash.Length == 0) return true;           // nothing decoded yet
        return System.Security.Cryptography.SHA256.HashData(readAt(lastLineStart, lastLineLength)).AsSpan().SequenceEqual(lastLineHash);
    }
    // Where the scan stands, to snap back to if the next read of the file
    // turns out to have changed it
    public TurnTranscriptPosition Position => new(
        Offset, lastLineStart, lastLineLength, Convert.ToHexString(lastLineHash),
        lineNumber, owesNewline);
    // The records the scan keeps, whichever kind it is.
    public ITurnTranscriptRecords Records => records;
    // Go back to where the scan stood. Position is only taken between
    // lines, so what lies before it is already decoded and held by the
    // records the caller saved beside it.
    public void Restore(TurnTranscriptPosition position, ITurnTranscriptRecords restored)
    {
        records = restored;
        Offset = position.Offset;
        lastLineStart = position.LastLineStart;
        lastLineLength = position.LastLineLength;
        lastLineHash = string.IsNullOrEmpty(position.LastLineHash)
            ? [] : Convert.FromHexString(position.LastLineHash);
        lineNumber = position.LineNumber;
        owesNewline = position.OwesNewline;
        ParsedLines = 0;
    }
    // Start the scan over: nothing decoded, nothing held
    public void Reset()
    {
        records = newRecords();
        lastLineStart = 0;
        lastLineLength = 0;
        lastLineHash = [];
        lineNumber = 0;
        Offset = 0;
        owesNewline = false;
        ParsedLines = 0;
    }
    // Reads to the end of stream and feeds every line. Partial lines join
    // up at their boundaries, and a final line with no trailing newline
    // --the file writer still mid-line-- is fed too: the shape answers a
    // question from what is already there, it does not wait out the turn.
    public void Consume(Stream stream)
    {
        var chunk = new byte[ChunkBytes];
        // A line rarely ends where a chunk does: the line accumulates in
        // this one buffer, is decoded in place when its end comes, and
        // the buffer is reused for the next line.
        var partial = new MemoryStream();
        int read;
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            var start = 0;
            for (var index = 0; index < read; index++)
            {
                // Find every line boundary in this chunk
                if (chunk[index] != (byte)'\n') continue;
                partial.Write(chunk, start, index - start + 1);
                start = index + 1;
                var buffer = partial.GetBuffer().AsSpan(0, (int)partial.Length);
                if (owesNewline && buffer.Length == 1)
                {
                    // The last line read had no newline at all, and an
                    // append began with one: the buffered byte completes
                    // that line rather than starting one. The line was
                    // fed once already, and this closing byte must not
                    // put it in twice.
                    owesNewline = false;
                    Offset++;
                    partial.SetLength(0);
                    continue;
                }
                owesNewline = false;
                Feed(Encoding.UTF8.GetString(buffer[..^1]), complete: true);
                Advance(buffer);
                partial.SetLength(0);
            }
            partial.Write(chunk, start, read - start);
        }
        if (partial.Length == 0) return;                     // the stream ended at a line boundary
        var tail = partial.GetBuffer().AsSpan(0, (int)partial.Length);
        if (!Feed(Encoding.UTF8.GetString(tail), complete: false)) return;
        owesNewline = true;
        Advance(tail);
    }
    // The transcript this digest has built, its file size alongside
    public TurnTranscriptSnapshot Snapshot(long bytes) => records.Snapshot(bytes);
    // Decodes one line and feeds it to the records. An incomplete line's
    // parse failure is not a failure at all -- the next read may finish
    // it -- so it returns false and leaves the bytes to be read again;
    // a complete line's failure is the file's own damage, and counts as
    // unparsed.
    private bool Feed(string text, bool complete)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0) { if (complete) lineNumber++; return complete; }
        JsonDocument document;
        try { document = JsonDocument.Parse(trimmed); }
        catch (JsonException)
        {
            if (!complete) return false;
            lineNumber++;
            ParsedLines++;
            records.Unparsed();
            return true;
        }
        lineNumber++;
        ParsedLines++;
        using (document)
        {
            records.Read(document.RootElement, lineNumber, Offset);
        }
        return true;
    }
    // Remembers a decoded line as the one a later append must end with
    // to extend this scan rather than start it over
    private void Advance(ReadOnlySpan<byte> line)
    {
        lastLineStart = Offset;
        lastLineLength = line.Length;
        lastLineHash = System.Security.Cryptography.SHA256.HashData(line);
        Offset += line.Length;
    }
}
