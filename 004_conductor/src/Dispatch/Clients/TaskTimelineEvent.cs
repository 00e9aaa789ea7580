namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>
/// Task 対象 timeline の 1 event への view。
/// <c>Turn.*</c> は review 行から解決した派生値。
/// </summary>
public sealed record TaskTimelineEvent(
    long Id,
    string Action,
    DateTime At,
    string Actor,
    string IdentityKey,
    long? ReviewId,
    string? ReviewResult,
    TaskTimelineTurnLink? Turn)
{
    /// <summary>reviewer への request。<c>Turn.*</c> を解決する。</summary>
    public const string ReviewSubmitted = "review_submitted";

    /// <summary>event の timestamp を UTC offset へ正規化した値。Kind 未指定なら UTC とみなす。</summary>
    public DateTimeOffset AtUtc() => At.Kind == DateTimeKind.Unspecified
        ? new DateTimeOffset(DateTime.SpecifyKind(At, DateTimeKind.Utc))
        : new DateTimeOffset(At.ToUniversalTime());
}

/// <summary>
/// review request event に対する review resource locator への派生 link。
/// </summary>
public sealed record TaskTimelineTurnLink(string Link, string DispatchId);
