using PriroTec.Conductor.Dispatch.Turns;

namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>Preview wire shape: the effective context plus its resolution.</summary>
public sealed record ExecutionProfilePreviewView(TurnProfileContext Context, ProfileResolutionPreview Resolution);
