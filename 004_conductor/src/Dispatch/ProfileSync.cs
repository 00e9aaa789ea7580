using PriroTec.Conductor.Configuration;

namespace PriroTec.Conductor.Dispatch;

internal sealed record ProfileSyncThreshold(
    bool Required,
    Version Minimum,
    string Reason);

/// <summary>
/// Surum denetiminin sonucu. Olculemeyen surum ile esigin altindaki surum ayri tutulur.
/// </summary>
public sealed record ProfileSyncVersionVerdict(
    ProfileSyncVersionReading Reading,
    Version Minimum,
    string Reason)
{
    public bool Measured => Reading.Version is not null;
    public bool Satisfied => Measured && Reading.Version >= Minimum;
}
