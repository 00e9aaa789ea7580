namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// What the read-back loaded for one worker: the reading and, when the transcript exposed
/// anything, its token digest.
/// </summary>
/// <param name="Reading">The parsed transcript.</param>
/// <param name="Digest">The token digest, on valid evidence that carried one.</param>
internal sealed record TurnTranscriptLoad(TurnTranscriptReading Reading, TurnTranscriptSnapshot? Digest = null);
