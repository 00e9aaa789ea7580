/*
 * Checks an envelope profile against consistency rules and returns the message for the first rule
 * it breaks, or null when all pass. The checks run in a fixed order, so a profile breaking several
 * rules reports only the earliest one. A separate resolver fills missing per-call limits from a
 * profile, with request values taking priority.
 */
using System.Collections.Generic;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

/// <summary>Profil tutarlılık doğrulaması: geçersizse sebep metni, değilse null.</summary>
public static class EnvelopeProfilePolicy
{
    public static string? Validate(EnvelopeProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.ModelKey))
            return ConductorMessages.Text("probe.envelope.invalid#model.required");
        // Emekli varyant (rename/retire) için profil kabul edilmez.
        if (CampaignArms.IsRetired(profile.Arm))
            return ConductorMessages.Text("probe.envelope.invalid#arm.retired", ("arm", profile.Arm));
        // An arm with no roles counts as unknown; this runs after the retired check so a retired
        // arm gets its own message.
        if (CampaignArms.RolesOf(profile.Arm).Count == 0)
            return ConductorMessages.Text("probe.envelope.invalid#arm.unknown", ("arm", profile.Arm));
        if (!EnvelopeProfileSources.IsKnown(profile.Source))
            return ConductorMessages.Text(
                "probe.envelope.invalid#source.unknown",
                ("source", profile.Source),
                ("measured", "measured"),
                ("declared", "declared"));
        // At least one of the three limits must be given; all-null is rejected.
        if (!profile.ContextLength.HasValue && !profile.DeclaredContext.HasValue && !profile.MaxOutput.HasValue)
            return ConductorMessages.Text("probe.envelope.invalid#empty");
        // Zero is rejected along with negatives, so any limit that is given must be at least 1.
        if (Negatif(profile.ContextLength) || Negatif(profile.DeclaredContext) || Negatif(profile.MaxOutput))
            return ConductorMessages.Text("probe.envelope.invalid#negative");
        // The comparison is exact and case-sensitive, which relies on PutProfile having lowercased
        // Source.
        if (profile.Source == "measured")
        {
            if (string.IsNullOrWhiteSpace(profile.MeasuredByRunId))
                return ConductorMessages.Text("probe.envelope.invalid#run.required");
            // Ölçü kanıtı uçucu (run-scoped) bir referansa bağlanamaz.
            if (EvidenceRefPolicy.IsVolatile(profile.EvidenceRef))
                return ConductorMessages.Text(
                    "probe.envelope.invalid#evidence.volatile",
                    ("expectation", ProbeErrors.EvidenceExpectation));
        }
        if (profile.Source == "declared" && string.IsNullOrWhiteSpace(profile.Note))
            return ConductorMessages.Text("probe.envelope.invalid#note.required");

        // DeclaredContext must be strictly below ContextLength, e.g. 131072 against 131072 fails.
        // The check is skipped when either value is null.
        if (profile.DeclaredContext.HasValue && profile.ContextLength.HasValue
            && profile.DeclaredContext.Value >= profile.ContextLength.Value)
            return ConductorMessages.Text(
                "probe.envelope.invalid#guard",
                ("declared", profile.DeclaredContext.Value),
                ("context", profile.ContextLength.Value));
        // MaxOutput must be strictly below DeclaredContext, e.g. 8192 against 32768 passes.
        // MaxOutput is never compared with ContextLength.
        if (profile.MaxOutput.HasValue && profile.DeclaredContext.HasValue
            && profile.MaxOutput.Value >= profile.DeclaredContext.Value)
            return ConductorMessages.Text(
                "probe.envelope.invalid#reserve",
                ("output", profile.MaxOutput.Value),
                ("declared", profile.DeclaredContext.Value));
        return null;
    }

    private static bool Negatif(long? value) => value.HasValue && value.Value <= 0;
}

/// <summary>
/// Çağrı-başı çözümleme: istekte verilen değer önceliklidir; eksik olanlar aktif profilden
/// doldurulur ve profilden gelen alanların adları listelenir.
/// </summary>
public static class EnvelopeProfileResolver
{
    /// <summary>
    /// FromProfile names, in field order, the limits that were taken from the profile.
    /// </summary>
    public sealed record Resolved(long? ContextLength, long? DeclaredContext, long? MaxOutput, IReadOnlyList<string> FromProfile);

    public static Resolved Resolve(EnvelopeProfile? profile, long? contextLength, long? declaredContext, long? maxOutput)
    {
        var fromProfile = new List<string>();
        // A request value always wins; a null profile fills nothing. Example: request (100, null,
        // null) with profile (200, 80, 10) resolves to (100, 80, 10) with FromProfile
        // ["DeclaredContext", "MaxOutput"].
        if (contextLength is null && profile?.ContextLength is { } contextValue)
        {
            contextLength = contextValue;
            fromProfile.Add("ContextLength");
        }
        if (declaredContext is null && profile?.DeclaredContext is { } declaredValue)
        {
            declaredContext = declaredValue;
            fromProfile.Add("DeclaredContext");
        }
        if (maxOutput is null && profile?.MaxOutput is { } outValue)
        {
            maxOutput = outValue;
            fromProfile.Add("MaxOutput");
        }

        return new Resolved(contextLength, declaredContext, maxOutput, fromProfile);
    }
}
