/*
 * Decides whether a canary run's measured context and output limits become the stored envelope
 * profile for a model and arm. Checks run in a fixed order, and the first one that applies decides
 * the outcome. Each outcome carries a coded note whose text and parameters come from the same
 * argument pairs. Only a run that passes every check is written through the profile store.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Kanarya kosusu gecince kolun zarfini (baglam/cikti butcesi) olculmus profil olarak dondurur.
/// Sonuc her durumda kodlu bir nottur; yazilmadiysa nedeni soyler.
/// </summary>
public static class CanaryEnvelopeWriter
{
    /// <summary>Yazim sonucu: <see cref="Note"/> kosunun uyarilarina eklenen metindir.</summary>
    public sealed record Outcome(bool AlreadyWritten, CodedText Coded)
    {
        public string Note => Coded.Text;
    }

    public static Outcome TryWrite(ProbeCampaignRecord campaign, string arm, CampaignStep? canary, ProbeRunRecord? run,
        int ungradable, IEnvelopeProfileStore envelopes, DateTimeOffset now)
    {
        // Without a run record there is nothing to measure; the step's run id is reported instead,
        // or null if there is no step.
        if (run is null)
            return Note(false, EnvelopeNoteCodes.RunUnread, ("arm", arm), ("run", canary?.RunId));
        // This check comes before the ungradable count, so a repeat call for the run that already
        // wrote the profile reports Already and writes nothing. Only this path sets AlreadyWritten
        // to true.
        if (envelopes.Get(campaign.ModelKey, arm) is { } existing && existing.MeasuredByRunId == run.Id)
            return Note(true, EnvelopeNoteCodes.Already, ("arm", arm), ("run", run.Id));
        if (ungradable > 0)
            return Note(false, EnvelopeNoteCodes.ClassUngradable, ("arm", arm), ("count", ungradable));
        // Blocks when the run did not complete, when there is no canary step, or when the step's
        // ResultClass is null or "KOSULAMADI".
        if (run.Status != ProbeRunStatus.Completed || canary?.ResultClass is null or "KOSULAMADI")
            return Note(false, EnvelopeNoteCodes.Blocked, ("arm", arm), ("status", run.Status.ToString()));
        // Any one of the three limits is enough; the missing ones are stored as null.
        if (run.ContextLength is null && run.DeclaredContextTokens is null && run.MaxOutputTokens is null)
            return Note(false, EnvelopeNoteCodes.NoEnvelope, ("arm", arm));

        var note = ConductorMessages.Text(EnvelopeNoteCodes.ProfileNote, ("run", run.Id));
        var profile = new EnvelopeProfile(campaign.ModelKey, arm, run.ContextLength, run.DeclaredContextTokens,
            run.MaxOutputTokens, EnvelopeProfileSources.Measured, run.Id, EvidenceRefPolicy.RunAnchor(run.Id), note, now)
        {
            NoteCode = EnvelopeNoteCodes.ProfileNote,
            NoteParams = new Dictionary<string, object?> { ["run"] = run.Id },
        };
        // A validation failure is passed along as the note's reason, and nothing is stored.
        if (EnvelopeProfilePolicy.Validate(profile) is { } invalid)
            return Note(false, EnvelopeNoteCodes.Invalid, ("arm", arm), ("reason", invalid));
        envelopes.Upsert(profile);
        // The outcome reports a fresh write, so AlreadyWritten stays false.
        return Note(false, EnvelopeNoteCodes.Updated, ("arm", arm), ("run", run.Id),
            ("context", run.ContextLength), ("declared", run.DeclaredContextTokens), ("output", run.MaxOutputTokens));
    }

    private static Outcome Note(bool already, string code, params (string Name, object? Value)[] args) =>
        new(already, CodedText.Of(code, ConductorMessages.Text(code, args), args));
}
