namespace PriroTec.Conductor.Probes;

/// <summary>Bir modelin en son ölçüm kararı ve disk config'ine göre tazeliği.</summary>
public sealed record MeasuredEffortReading(MeasuredEffort Effort, string? Staleness)
{
    /// <summary>Ölçülmemiş (OLCULMEDI) kararda tazelik yok (<c>null</c>); aksi hâlde
    /// kayıttaki hash diskte şimdi okunanla karşılaştırılır.</summary>
    public static string? StalenessOf(MeasuredEffort effort, string? currentHash) =>
        effort.State == "OLCULMEDI"
            ? null
            : MeasurementStaleness.Compare(effort.DiskConfigHash, currentHash);
}
