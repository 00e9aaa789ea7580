namespace PriroTec.Conductor.Desktop;

// Guncelleme denetiminin sonucu.
internal enum UpdateOutcome
{
    Disabled,
    UpToDate,
    Available,
    Failed,
}
