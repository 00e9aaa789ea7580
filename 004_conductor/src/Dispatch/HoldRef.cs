using PriroTec.Conductor.Dispatch.Commits;

namespace PriroTec.Conductor.Dispatch;

/// <summary>Bir hold dali: sahibi olan faz ve ucu.</summary>
public sealed record HoldRef(PhaseCommitOwner Owner, string Tip);
