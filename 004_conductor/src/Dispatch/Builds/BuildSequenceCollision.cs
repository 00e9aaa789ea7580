namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// Bir kaynakta iki surum sabitinin ayni numarayi tasidigi cakisma.
/// </summary>
public sealed record BuildSequenceCollision(
    string Source,
    int Number,
    string Name,
    string Path,
    string OtherName,
    string OtherPath,
    string Where,
    string Carrier,
    string? CarrierAbsence = null);
