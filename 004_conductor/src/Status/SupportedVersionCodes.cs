namespace PriroTec.Conductor.Status;

/// <summary>Stable failure-cause codes, exposed through the record's typed code and never
/// interpolated into translated wording.
/// </summary>
public static class SupportedVersionCodes
{
    public const string ConductorBelow = "supported.version.conductor.below";
    public const string ConductorUnread = "supported.version.conductor.unread";
    public const string ProfileSyncBelow = "supported.version.profile.sync.below";
    public const string ProfileSyncUnread = "supported.version.profile.sync.unread";

    /// <summary>The complete code catalog.</summary>
    public static readonly IReadOnlyList<string> All =
    [ConductorBelow, ConductorUnread, ProfileSyncBelow, ProfileSyncUnread];
}
