namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// One request for a build's result, as the store reconstructs it.
/// </summary>
/// <param name="DispatchId">The request's key.</param>
/// <param name="RequestedAt">When the result was requested.</param>
/// <param name="TaskNumber">The requester's task, when known.</param>
/// <param name="PhaseNumber">The requester's phase, when known.</param>
/// <param name="Opened">Whether the request has been opened.</param>
/// <param name="Origin">How the build was created.</param>
/// <param name="AcceptStage">How far acceptance had gotten, when recorded.</param>
public sealed record BuildJobRequestRow(
    string DispatchId,
    DateTimeOffset RequestedAt,
    int? TaskNumber,
    int? PhaseNumber,
    bool Opened,
    BuildRequestOrigin Origin,
    string? AcceptStage = null);
