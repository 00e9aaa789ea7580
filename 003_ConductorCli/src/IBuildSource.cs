namespace PriroTec.Conductor.Cli;

/// <summary>
/// <c>conductor-cli build wait</c> hattinin veriyi aldigi arayuz: ID ile okuma, yalnizca okuma. Test hattin altina HTTP baglamadan
/// asilir.
/// </summary>
internal interface IBuildSource
{
    Task<BuildObservation> ReadAsync(string jobId, CancellationToken ct);
}
