using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Kampanya adımlarının ve ölçüm eksenlerinin ölçüm kollarına eşlenmesi.
/// </summary>
public static class CampaignArms
{
    public const string Review = "review";
    public const string Code = "code";
    public const string Path = "path";
    public const string Dispatch = "dispatch";

    /// <summary>Kolların tam sırası.</summary>
    public static readonly IReadOnlyList<string> All = [Review, Code, Path, Dispatch];

    /// <summary>Rol verilmediğinde varsayılan kollar.</summary>
    public static readonly IReadOnlyList<string> Default = [Review, Path];

    /// <summary>Yeni kampanyaya girebilen (emekli olmayan) kollar.</summary>
    public static IEnumerable<string> ValidArms() => All.Where(a => !IsRetired(a));

    /// <summary>Kolun kanonik ekseni emekliye ayrılmışsa <c>true</c>; boş veya bilinmeyen
    /// kol için <c>false</c>.</summary>
    public static bool IsRetired(string arm)
    {
        if (string.IsNullOrWhiteSpace(arm))
        {
            return false;
        }

        IReadOnlyList<string>? axes = AxesOfArm(arm.Trim().ToLowerInvariant());
        return axes is not null && axes.Count >= 1 && MeasurementAxisIds.IsRetired(axes[0]);
    }

    /// <summary>
    /// Eksenin ait olduğu kol; bilinmeyen eksen için <c>null</c>.
    /// </summary>
    public static string? ArmOfAxis(string? axis)
    {
        if (string.IsNullOrWhiteSpace(axis))
        {
            return null;
        }

        if (MeasurementAxisIds.SameAxis(axis, "kabiliyet/review"))
        {
            return Review;
        }

        if (MeasurementAxisIds.SameAxis(axis, "kabiliyet/kod"))
        {
            return Code;
        }

        if (MeasurementAxisIds.SameAxis(axis, "yol"))
        {
            return Path;
        }

        if (MeasurementAxisIds.SameAxis(axis, "kabiliyet/dispatch"))
        {
            return Dispatch;
        }

        return null;
    }

    /// <summary>Kolun eksenleri: önce kanonik eksen, ardından ona eşlenen eski adlar.
    /// Kanonik ekseni olmayan kol için boş liste.</summary>
    public static IReadOnlyList<string> AxesOfArm(string arm)
    {
        string? canonical = MeasurementAxisIds.Canonical.FirstOrDefault(a => ArmOfAxis(a) == arm);
        if (canonical is null)
        {
            return Array.Empty<string>();
        }

        IEnumerable<string> legacy = MeasurementAxisIds.LegacyAliases
            .Where(kv => MeasurementAxisIds.SameAxis(kv.Value, canonical))
            .Select(kv => kv.Key);
        return [canonical, .. legacy];
    }

    public static string? ArmOf(CampaignStepRole role) => role switch
    {
        CampaignStepRole.Canary or CampaignStepRole.ReviewSet1 or CampaignStepRole.ReviewSet2 => Review,
        CampaignStepRole.CodeCanary or CampaignStepRole.CodeSet1 or CampaignStepRole.CodeSet2 => Code,
        CampaignStepRole.PathSet1 or CampaignStepRole.PathSet2 => Path,
        _ => null,
    };

    /// <summary>Rol bir kanarya adımı mı.</summary>
    public static bool IsCanary(CampaignStepRole role) => role is CampaignStepRole.Canary or CampaignStepRole.CodeCanary;

    /// <summary>Kolun kanarya rolü; yoksa <c>null</c>.</summary>
    public static CampaignStepRole? CanaryOf(string arm) => RolesOf(arm).Cast<CampaignStepRole?>().FirstOrDefault(r => IsCanary(r!.Value));

    /// <summary>Kolun adım rolleri, koşu sırasıyla; bilinmeyen kol için boş liste.</summary>
    public static IReadOnlyList<CampaignStepRole> RolesOf(string arm) => arm switch
    {
        Review => [CampaignStepRole.Canary, CampaignStepRole.ReviewSet1, CampaignStepRole.ReviewSet2],
        Code => [CampaignStepRole.CodeCanary, CampaignStepRole.CodeSet1, CampaignStepRole.CodeSet2],
        Path => [CampaignStepRole.PathSet1, CampaignStepRole.PathSet2],
        _ => Array.Empty<CampaignStepRole>(),
    };
}
