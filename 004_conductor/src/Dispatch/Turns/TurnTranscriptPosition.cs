using System.Linq;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// How far a read of the turn transcript file got.
/// </summary>
/// <param name="Offset">The number of bytes read so far. The next read starts here.</param>
/// <param name="LastLineStart">Where the last line read starts. 0 when nothing was read.</param>
/// <param name="LastLineLength">The length of that line.</param>
/// <param name="LastLineHash">
/// A hash of the last line read. It tells a line that is still growing from a new line.
/// Empty when nothing was read.
/// </param>
/// <param name="LineNumber">The line number after the read.</param>
/// <param name="OwesNewline">The last line read did not yet end with a newline.</param>
public sealed record TurnTranscriptPosition(
    long Offset,
    long LastLineStart,
    int LastLineLength,
    string LastLineHash,
    int LineNumber,
    bool OwesNewline)
{
    /// <summary>The position before anything is read.</summary>
    public static readonly TurnTranscriptPosition Start = new(0, 0, 0, "", 0, false);
}
