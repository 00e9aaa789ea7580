// Yapimcinin kod tabanindaki kampanya fazlarinin yerine gecer (stand-in, stubs/probe-corpus): c-code-tasks gorevi
// "campaign-slug-held" Parse'i bosluklara dayanikli yaptirir.
namespace PriroTec.Conductor.Probes;

public enum CampaignStatus { Running, Stopped, Failed, Completed, Held }

public static class CampaignStatusSlugs
{
    /// <summary>Slug -> faz; bilinmeyen deger <c>Failed</c> olur.</summary>
    public static CampaignStatus Parse(string value) => value switch
    {
        "running" => CampaignStatus.Running,
        "stopped" => CampaignStatus.Stopped,
        "completed" => CampaignStatus.Completed,
        "held" => CampaignStatus.Held,
        _ => CampaignStatus.Failed,
    };
}
