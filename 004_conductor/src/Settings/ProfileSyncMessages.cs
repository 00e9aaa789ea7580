namespace PriroTec.Conductor.Settings;

/// <summary>Calisma klasoru esitleme retlerinde ortak cozum metni.</summary>
public static class ProfileSyncMessages
{
    public const string WorkApplyRemedy = "Klasore yeni PAT basmak icin Apply'i kosun.";
}
