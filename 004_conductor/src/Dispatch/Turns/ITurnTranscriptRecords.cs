/*
 * Receives transcript lines, either as parsed JSON with a line number and offset or as unparsed,
 * and then snapshots them for a byte count.
 */
using System.Text.Json;

namespace PriroTec.Conductor.Dispatch.Turns;

public interface ITurnTranscriptRecords
{
    void Unparsed();

    void Read(JsonElement root, int line, long offset);

    TurnTranscriptSnapshot Snapshot(long bytes);
}
