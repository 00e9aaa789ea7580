namespace PriroTec.Conductor.Logging;

/// <summary>Islem gunlugu adi; TurnsService yalniz takma adla anar, uye cagirmaz.</summary>
public static class ConductorOperationLog
{
}
