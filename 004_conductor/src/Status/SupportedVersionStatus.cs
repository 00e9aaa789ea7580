/*
 * Compares the installed Conductor and profile-sync versions with the minimum versions the server
 * reports, and turns each comparison into a ProbeResult. A check returns unmeasured when the
 * limits or the installed version could not be read, broken when the installed version is below
 * the minimum, and healthy otherwise. Each unmeasured or broken edge carries a CodedError with a
 * SupportedVersionCodes code and key/value details. StaleLimit is a separate check that flags when
 * the server's profile-sync minimum is lower than this Conductor's own machine threshold. The
 * methods share no state, only constants, so they can be called in any order.
 */
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;

namespace PriroTec.Conductor.Status;

/// <summary>Translates the per-client version comparisons against the server's supported minimums
/// into probe results, with a stable code on each failure edge.
/// </summary>
public static class SupportedVersionStatus
{
    /// <summary>Conductor sürüm ölçümünün system-status anahtarı.</summary>
    public const string ConductorKey = "conductor-version";

    /// <summary>profile-sync sürüm ölçümünün system-status anahtarı.</summary>
    public const string ProfileSyncKey = "profile-sync-supported";

    /// <summary>Sunucunun profile-sync sınırı bu Conductor'un makine eşiğinin gerisinde kaldığında
    /// gösterilen bilgi satırının anahtarı.</summary>
    public const string StaleLimitInfoKey = "surum-siniri-bayat";

    /// <summary>Tepsi menüsündeki güncelleme denetimi eylemi.</summary>
    public const string ConductorUpdateMenuLabel = "Güncellemeleri denetle";

    /// <summary>Conductor'un yerel düzeltme yolu.</summary>
    public const string ConductorUpdatePath =
        "Conductor'i guncelleyin: tepsi simgesinde '" + ConductorUpdateMenuLabel + "' "
        + "(yeni surum varsa acilista da bildirilir)";

    /// <summary>Kurulu Conductor sürümünü sunucunun desteklediği en düşük sürümle karşılaştırır;
    /// sınır ya da sürüm okunamadıysa ölçülemedi döner.
    /// </summary>
    public static ProbeResult Conductor(
        ConductorVersionReading reading, SupportedClientVersions? limits,
        string? limitsFailure, CodedError? limitsCoded = null)
    {
        // Missing limits are checked first, so the installed version is never compared against
        // anything. The caller's limitsCoded, which may be null, is attached unchanged. Describe
        // still reports the installed version, or the reason it could not be read.
        if (limits is null)
            return ProbeResult.Unmeasured(
                "desteklenen surum siniri okunamadi: " + limitsFailure
                + "; kurulu " + Describe(reading)) with { Coded = limitsCoded };

        // The pattern binds the version to lower only when it is non-null. A missing reading
        // becomes unmeasured with the ConductorUnread code, carrying the evidence and the minimum.
        if (reading.Version is not { } lower)
            return ProbeResult.Unmeasured(
                $"kurulu Conductor surumu okunamadi: {reading.Evidence}; " +
                $"sunucunun destekledigi en dusuk {limits.ConductorMinimum}")
                with { Coded = CodedError.Of(SupportedVersionCodes.ConductorUnread,
                    ("evidence", reading.Evidence), ("minimum", limits.ConductorMinimum.ToString())) };
        // The comparison is strict, so an installed version equal to ConductorMinimum falls
        // through to healthy. Only a version strictly below it is broken. The message appends
        // ConductorUpdatePath so the user sees where to update.
        if (lower < limits.ConductorMinimum)
            return ProbeResult.Broken(
                $"Conductor {lower} sunucunun destekledigi en dusuk surumun ({limits.ConductorMinimum}) altinda. " +
                $"{ConductorUpdatePath}.")
                with { Coded = CodedError.Of(SupportedVersionCodes.ConductorBelow,
                    ("installed", lower.ToString()), ("minimum", limits.ConductorMinimum.ToString())) };
        // Healthy results set no Coded value. The text keeps the comparison and the reading's
        // evidence for display.
        return ProbeResult.Healthy(
            $"{lower} >= {limits.ConductorMinimum} ({reading.Evidence})");
    }

    /// <summary>Kurulu profile-sync sürümünü sunucunun desteklediği en düşük sürümle karşılaştırır;
    /// altındaysa güncelleme komutunu önerir.</summary>
    public static ProbeResult ProfileSync(
        ProfileSyncVersionReading reading, SupportedClientVersions? limits,
        string? limitsFailure, string updateCommand, CodedError? limitsCoded = null)
    {
        // This follows the same order as Conductor, but the installed part is built inline. An
        // unread version shows only "olculemedi", without the evidence text that Describe would
        // add.
        if (limits is null)
            return ProbeResult.Unmeasured(
                "desteklenen surum siniri okunamadi: " + limitsFailure
                + "; kurulu profile-sync " + (reading.Version?.ToString() ?? "olculemedi")) with { Coded = limitsCoded };

        // A null profile-sync version yields unmeasured with ProfileSyncUnread, recording the
        // evidence and the server minimum.
        if (reading.Version is not { } v)
            return ProbeResult.Unmeasured(
                $"kurulu profile-sync surumu okunamadi: {reading.Evidence}; " +
                $"sunucunun destekledigi en dusuk {limits.ProfileSyncMinimum}")
                with { Coded = CodedError.Of(SupportedVersionCodes.ProfileSyncUnread,
                    ("evidence", reading.Evidence), ("minimum", limits.ProfileSyncMinimum.ToString())) };
        // The check is strictly below, as for Conductor. updateCommand appears both in the message
        // and as a coded detail, so callers can show it without parsing the text.
        if (v < limits.ProfileSyncMinimum)
            return ProbeResult.Broken(
                $"profile-sync {v} sunucunun destekledigi en dusuk surumun ({limits.ProfileSyncMinimum}) altinda. " +
                $"profile-sync'i guncelleyin: '{updateCommand}' (Conductor acilista da en son surumu kurmayi dener; " +
                $"dustuyse sebebi profile-sync satirindadir).")
                with { Coded = CodedError.Of(SupportedVersionCodes.ProfileSyncBelow,
                    ("installed", v.ToString()), ("minimum", limits.ProfileSyncMinimum.ToString()),
                    ("updateCommand", updateCommand)) };
        // An installed version equal to or above the minimum reaches this healthy result, with no
        // coded error.
        return ProbeResult.Healthy($"{v} >= {limits.ProfileSyncMinimum} ({reading.Evidence})");
    }

    /// <summary>Sunucunun profile-sync sınırı <see cref="ProfileSyncRunner.MachineMinimumVersion"/>'ın
    /// altındaysa bilgi satırı; değilse null.</summary>
    public static StatusInfo? StaleLimit(SupportedClientVersions limits)
        => limits.ProfileSyncMinimum < ProfileSyncRunner.MachineMinimumVersion
            ? new StatusInfo(StaleLimitInfoKey,
                "sunucunun profile-sync siniri (" + limits.ProfileSyncMinimum + ") bu Conductor'un makine esiginin "
                + "(" + ProfileSyncRunner.MachineMinimumVersion + ") altinda: sunucu siniri bayat. Gecerli kapi "
                + "Conductor'un esigidir; sinirin yukseltilmesi agent-ops'ta (desteklenen surum servisi).")
            : null;

    /// <summary>
    /// Only the limits-missing branch of Conductor uses this. It falls back to the evidence text
    /// when no version was read.
    /// </summary>
    private static string Describe(ConductorVersionReading reading)
        => reading.Version is { } v
            ? $"Conductor {v}"
            : "Conductor surumu olculemedi (" + reading.Evidence + ")";
}
