namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>Target profile name returned from set/clear default apply calls.</summary>
public sealed record ExecutionProfileDefaultView(string? Profile);
