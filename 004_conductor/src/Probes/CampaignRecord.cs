using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// <see cref="CampaignStepRole"/> → eksen dizgesi eslemesi. Review adimlari (Canary, ReviewSet1,
/// ReviewSet2) <c>kabiliyet/review</c>, kod adimlari (CodeCanary, CodeSet1, CodeSet2)
/// <c>kabiliyet/kod</c>, yol adimlari (PathSet1, PathSet2) <c>yol</c> eksenine eslesir;
/// bilinmeyen rol sessiz atlanmaz.
/// </summary>
public static class CampaignStepAxes
{
    /// <summary>Rol icin eksen dizgesi; eslesmesi yoksa HATA.</summary>
    public static string Of(CampaignStepRole role) => role switch
    {
        CampaignStepRole.Canary or CampaignStepRole.ReviewSet1 or CampaignStepRole.ReviewSet2
            => "kabiliyet/review",
        CampaignStepRole.CodeCanary or CampaignStepRole.CodeSet1 or CampaignStepRole.CodeSet2
            => "kabiliyet/kod",
        CampaignStepRole.PathSet1 or CampaignStepRole.PathSet2 => "yol",
        _ => throw new ArgumentOutOfRangeException(nameof(role), role,
            "adim rolunun eksen eslemesi YOK -- CampaignStepAxes eksik."),
    };
}

/// <summary>Kampanya adimi — sonucu bagli kosuya baglar.</summary>
/// <param name="Role">Adim rolu.</param>
/// <param name="RunId">Bagli kosu kimligi.</param>
/// <param name="RunStatus">Adim satirinin <c>RunStatus</c> anlik-goruntusu.</param>
/// <param name="ResultClass">Adim satirinin <c>ResultClass</c> anlik-goruntusu.</param>
/// <param name="DiskConfigHash">Disk <c>model_config</c> parmak izi.</param>
/// <param name="OperatorDecision">Operator karari (<c>null</c> = henuz karar yok).</param>
/// <param name="ContextLength">Adim icin kullanilan baglam uzunlugu; bilinmiyorsa null.</param>
public sealed record CampaignStep(
    CampaignStepRole Role,
    string RunId,
    string RunStatus,
    string ResultClass,
    string DiskConfigHash,
    string? OperatorDecision = null,
    long? ContextLength = null);

/// <summary>
/// Bir modelin kabiliyet KAMPANYASI kaydi: adimlari, fazi ve son durum nedeni.
/// </summary>
/// <param name="Id">Kalici kimlik.</param>
/// <param name="ModelKey">Hedef model profil anahtari.</param>
/// <param name="CriterionVersion">Kriter surumu.</param>
/// <param name="SamplingDeclared">Beyan edilen ornekleme ayarlari; yoksa null.</param>
/// <param name="SetupJson">Kampanya baslatildigindaki setup kopyasi.</param>
/// <param name="Status">Kampanya fazi (<see cref="CampaignStatus"/>).</param>
/// <param name="Steps">Adimlar SIRALI.</param>
/// <param name="StatusReason">Son durum nedeninin metni; yoksa null.</param>
/// <param name="CreatedAt">Olusturulma zamani.</param>
/// <param name="UpdatedAt">Son guncelleme zamani.</param>
public sealed record ProbeCampaignRecord(
    string Id,
    string ModelKey,
    string CriterionVersion,
    string? SamplingDeclared,
    string? SetupJson,
    CampaignStatus Status,
    IReadOnlyList<CampaignStep> Steps,
    string? StatusReason,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    /// <summary><see cref="StatusReason"/>'un YAPISAL kodu; yoksa null.</summary>
    public string? StatusReasonCode { get; init; }

    /// <summary>Durum nedeni kodunun parametreleri; yoksa null.</summary>
    public IReadOnlyDictionary<string, object?>? StatusReasonParams { get; init; }

    /// <summary>Durum nedeninin ek parcalari; yoksa null.</summary>
    public IReadOnlyList<PriroTec.Conductor.Errors.CodedPart>? StatusReasonParts { get; init; }

    /// <summary>Disk ornekleme ozeti; yoksa null.</summary>
    public DiskSamplingSummary? DiskSampling { get; init; }

    /// <summary>Nedenin metnini, kodunu, parametrelerini ve parcalarini birlikte gunceller;
    /// <c>null</c> neden hepsini temizler.</summary>
    public ProbeCampaignRecord WithReason(CampaignReason? reason) =>
        this with
        {
            StatusReason = reason?.Text,
            StatusReasonCode = reason?.Main.Code,
            StatusReasonParams = reason?.Main.Params,
            StatusReasonParts = reason?.Notes,
        };
}

/// <summary><see cref="CampaignStatus"/> ↔ kanonik slug donusumu.</summary>
public static class CampaignStatusSlugs
{
    /// <summary>Faz → kanonik slug.</summary>
    public static string ToSlug(CampaignStatus status) => status switch
    {
        CampaignStatus.Running => "running",
        CampaignStatus.AwaitingOperator => "awaiting-operator",
        CampaignStatus.AwaitingPublish => "awaiting-publish",
        CampaignStatus.Published => "published",
        CampaignStatus.Stopped => "stopped",
        CampaignStatus.Interrupted => "interrupted",
        CampaignStatus.Completed => "completed",
        CampaignStatus.Held => "held",
        CampaignStatus.CanaryOnlyCompleted => "canary-only-completed",
        _ => "failed",
    };

    /// <summary>Slug → faz; bilinmeyen deger <c>Failed</c> olur.</summary>
    public static CampaignStatus Parse(string value) => value switch
    {
        "running" => CampaignStatus.Running,
        "awaiting-operator" => CampaignStatus.AwaitingOperator,
        "awaiting-publish" => CampaignStatus.AwaitingPublish,
        "published" => CampaignStatus.Published,
        "stopped" => CampaignStatus.Stopped,
        "interrupted" => CampaignStatus.Interrupted,
        "completed" => CampaignStatus.Completed,
        "held" => CampaignStatus.Held,
        "canary-only-completed" => CampaignStatus.CanaryOnlyCompleted,
        _ => CampaignStatus.Failed,
    };
}
