/*
 * Minimal API handlers that list, read, upsert and delete envelope profiles keyed by (model, arm)
 * in an IEnvelopeProfileStore. Model keys are trimmed, and arms are trimmed and lowercased before
 * every store call, so lookups ignore surrounding whitespace and arm case. Failures are thrown as
 * ConductorException built from ProbeRejection rather than returned as results. PutProfile sends
 * every write through EnvelopeProfilePolicy.Validate before the store is touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriroTec.Conductor.Api;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Envelope profilleri için listeleme, okuma, kaydetme (upsert) ve silme uçları.
/// Profil = (model, arm) başına bağlam/çıktı sınırları.
/// </summary>
public static class EnvelopeProfileEndpoints
{
    /// <summary>Model profilleri. Model boşsa filtre uygulanmaz.</summary>
    public static IResult GetProfiles(string? model, IEnvelopeProfileStore store)
    {
        // A blank model becomes null so the store lists every profile; otherwise "  m1 " is passed
        // as "m1".
        var normalized = string.IsNullOrWhiteSpace(model) ? null : model.Trim();
        var items = new List<EnvelopeProfileView>();
        items.AddRange(store.List(normalized).Select(ToView));
        return Results.Ok(new EnvelopeProfileListView(items));
    }

    /// <summary>(model, arm) → profil. Anahtar boşsa 400, yoksa 404.</summary>
    public static IResult GetProfile(string? model, string? arm, IEnvelopeProfileStore store)
    {
        // Only the arm is lowercased, so "Chat" and "chat" address the same profile while model
        // case is kept as sent.
        var m = Trimmed(model) ?? throw KeyRequired();
        var a = (Trimmed(arm) ?? throw KeyRequired()).ToLowerInvariant();
        var profile = store.Get(m, a);
        // The 404 detail carries model and arm as the caller sent them, untrimmed; the
        // null-forgiving operators hold because Trimmed already rejected null.
        return profile is null ? throw NotFound(model!, arm!) : Results.Ok(ToView(profile));
    }

    /// <summary>
    /// (model, arm) profilini doğrular ve kaydeder (upsert). Geçersiz profil → 400.
    /// </summary>
    public static IResult PutProfile(string model, string arm, EnvelopeProfileBody body, IEnvelopeProfileStore store)
    {
        // Null model or arm becomes "" instead of throwing, leaving rejection to Validate. Source
        // is lowercased so "Measured" matches the policy's exact "measured" and "declared" checks.
        // UpdatedAt is stamped on the server at every write.
        var profile = new EnvelopeProfile(
            model?.Trim() ?? "",
            arm?.Trim().ToLowerInvariant() ?? "",
            body.ContextLength,
            body.DeclaredContext,
            body.MaxOutput,
            body.Source?.Trim().ToLowerInvariant() ?? "",
            Trimmed(body.MeasuredByRunId),
            Trimmed(body.EvidenceRef),
            Trimmed(body.Note),
            DateTimeOffset.UtcNow);

        var reason = EnvelopeProfilePolicy.Validate(profile);
        if (reason is not null)
            throw ProbeRejection.Invalid("probe.envelope.invalid", reason).ToException();

        // Upsert runs only after validation passes, so a rejected body leaves the stored profile
        // unchanged.
        store.Upsert(profile);
        // The response is built from the profile just constructed, not read back from the store.
        return Results.Ok(ToView(profile));
    }

    /// <summary>(model, arm) profilini siler. Anahtar boşsa 400, yoksa 404.</summary>
    public static IResult DeleteProfile(string model, string arm, IEnvelopeProfileStore store)
    {
        var m = Trimmed(model) ?? throw KeyRequired();
        var a = (Trimmed(arm) ?? throw KeyRequired()).ToLowerInvariant();
        // Delete returning false means no profile had that key, which maps to 404; success returns
        // 204 with no body.
        if (!store.Delete(m, a))
            throw NotFound(model, arm);
        return Results.NoContent();
    }

    /// <summary>(model,arm) anahtarı boş/blank ise → 400.</summary>
    private static ConductorException KeyRequired() => ProbeRejection.Invalid(
        "probe.envelope.key.required",
        ConductorMessages.Text("probe.envelope.key.required")).ToException();

    /// <summary>Yokluk → 404 + (model, arm) ayrıntısı.</summary>
    private static ConductorException NotFound(string model, string arm) => ProbeRejection.NotFound(
        "probe.envelope.not.found",
        ConductorMessages.Text("probe.envelope.not.found", ("model", model), ("arm", arm)),
        new { model, arm }).ToException();

    /// <summary>
    /// Null, empty and whitespace-only input all yield null, which the key checks treat as missing.
    /// </summary>
    private static string? Trimmed(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static EnvelopeProfileView ToView(EnvelopeProfile p) => new(
        p.ModelKey, p.Arm, p.ContextLength, p.DeclaredContext, p.MaxOutput,
        p.Source, p.MeasuredByRunId, p.EvidenceRef, p.Note, p.UpdatedAt, p.NoteCode, p.NoteParams);
}

/// <summary>Gövde: sınırlar (null=bilinmiyor), kaynak; iz/not opsiyonel.</summary>
public sealed record EnvelopeProfileBody(
    long? ContextLength,
    long? DeclaredContext,
    long? MaxOutput,
    string Source,
    string? MeasuredByRunId = null,
    string? EvidenceRef = null,
    string? Note = null);
