namespace PriroTec.Conductor.Dispatch.Discovery;

/// <summary>
/// Bir kesif turunun sonucu. Status: success | failed | not-configured. Olculmemis sonuc birlestirilmez;
/// IsAdditive ise bilinen modeller yalniz eklenir.
/// </summary>
public sealed record DiscoveryOutcome(
    string Status,
    IReadOnlyList<DiscoveredModel> Models,
    string? Reason = null,
    bool IsAdditive = false,
    string? ReasonCode = null,
    IReadOnlyDictionary<string, object?>? ReasonParams = null)
{
    public const string Success = "success";
    public const string Failed = "failed";
    public const string NotConfigured = "not-configured";

    public bool IsMeasured => Status == Success;

    public static DiscoveryOutcome Measured(IReadOnlyList<DiscoveredModel> models) => new(Success, models);

    public static DiscoveryOutcome Unmeasured(string reason, IReadOnlyList<DiscoveredModel> models) => new(Failed, models, reason);
}
