using System;
using System.Collections.Generic;
using System.Linq;
using PriroTec.LmStudio;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>The pieces of the suite's effort judgement screen.</summary>
public static class EffortAcceptanceRule
{
    /// <summary>The panel line of the effort: the effort key of the active load
    /// [the "panel.&lt;ref&gt;.reasoningEffort" pairs in the prediction echo].</summary>
    public const string PanelEffortKeySuffix = ".reasoningEffort";

    /// <summary>The panel effort of the active load: the single non-blank value among the
    /// panel effort keys of the saved prediction; none, or more than one, gives null.</summary>
    public static string? PanelDefault(PredictionConfigSnapshot? prediction)
    {
        IReadOnlyDictionary<string, string>? other = prediction?.Other;
        if (other is null) return null;
        List<string> own = other.Where(p => p.Key.EndsWith(PanelEffortKeySuffix, StringComparison.Ordinal))
            .Select(p => p.Value)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .ToList();
        return own.Count == 1 ? own[0] : null;
    }

    /// <summary>Judges each effort arm against the resolved supported set and the input token
    /// fingerprint of the panel effort, and gives the overall verdict.</summary>
    public static EffortAcceptanceJudgment Judge(
        IReadOnlyList<string> efforts,
        IReadOnlyList<EffortSample> samples,
        string? panelDefault,
        EffortCatalogDeclaration? catalog = null)
    {
        EffortDeclarationSource resolution = EffortDeclarationSource.Resolve(samples, catalog);
        IReadOnlyList<string>? supported = resolution.Supported;
        (int? fingerprint, string? skipped) reference = Reference(samples, panelDefault);
        List<EffortAcceptanceArm> arms = efforts.Select(effort =>
            Arm(effort, [.. samples.Where(s => s.Effort == effort)], supported, panelDefault, reference)).ToList();
        List<string> accepted = arms.Where(a => a.Status == "secilebilir").Select(a => a.Effort).ToList();
        string verdict = arms.Any(a => a.Status == "secilebilir" && a.Fingerprint == "uygulandi")
            ? "KULLANILABILIR"
            : arms.Any(a => a.Status == "sansurlu") ? "OLCULEMEDI" : "ETKISIZ";
        return new EffortAcceptanceJudgment(
            verdict, accepted, arms, panelDefault, reference.fingerprint, reference.skipped, supported,
            [.. arms.Where(a => a.Status == "sansurlu").Select(a => a.Effort)])
                { Declaration = resolution };
    }

    /// <summary>The fingerprint of the load by the panel: a single input token value of the samples.</summary>
    private static (int? Fingerprint, string? Skipped) Reference(
        IReadOnlyList<EffortSample> samples, string? panelDefault)
    {
        if (panelDefault is null)
            return (null, "panel-varsayilani-okunamadi");
        List<EffortSample> own = samples.Where(s => s.Effort == panelDefault).ToList();
        if (own.Count == 0 || own.Any(s => s.Reaction != "kabul"))
            return (null, "referans-gozlenmedi");
        return Fingerprint(own) is int fingerprint ? (fingerprint, null) : (null, "referans-gozlenmedi");
    }

    private static int? Fingerprint(IReadOnlyList<EffortSample> own)
    {
        if (own.Count == 0 || own.Any(s => s.InputTokens is null)) return null;
        List<int> distinct = own.Select(s => s.InputTokens!.Value).Distinct().ToList();
        return distinct.Count == 1 ? distinct[0] : null;
    }

    /// <summary>A judgement of one respective arm.</summary>
    private static EffortAcceptanceArm Arm(
        string effort, IReadOnlyList<EffortSample> own, IReadOnlyList<string>? supported,
        string? panelDefault, (int? Fingerprint, string? Skipped) reference)
    {
        List<int> inputTokens = own.Where(s => s.InputTokens.HasValue).Select(s => s.InputTokens!.Value).Distinct().ToList();
        string fingerprint = FingerprintOf(effort, own, panelDefault, reference);
        string status; string? gerekce = null;
        if (own.Any(s => s.Reaction is "falling-back" or "skipping"))
            status = "uyari";
        else if (own.Count == 0 || own.Any(s => s.Reaction == "gozlenmedi" || s.Failure is not null))
        { status = "sansurlu"; gerekce = "istek-gozlenmedi"; }
        else if (supported is null)
        {
            status = "sansurlu"; gerekce = "motor-beyani-gozlenmedi";
        }
        else if (!supported.Contains(effort, StringComparer.Ordinal)) status = "beyan-disi";
        else
        (status, gerekce) = fingerprint switch
        {
            "uygulandi" or "ayirt-edilemedi" => ("secilebilir", null),
            "dustu" => ("dustu", null),
            _ => ("sansurlu", reference.Skipped ?? "parmak-izi-kararsiz"),
        };
        return new EffortAcceptanceArm(effort, status, fingerprint,
            inputTokens, own.Count,
            own.Select(s => s.Reaction).FirstOrDefault(r => r != "kabul") ?? "kabul",
            own.Select(s => s.FallbackTo).FirstOrDefault(t => t is not null), gerekce);
    }

    /// <summary>The fingerprint of the arm: the panel's own effort cannot be told apart; otherwise an
    /// input token count that differs from the reference means the effort was applied, an equal one
    /// that it was dropped.</summary>
    private static string FingerprintOf(
        string effort, IReadOnlyList<EffortSample> own, string? panelDefault, (int? Fingerprint, string? Skipped) reference) =>
        panelDefault is not null && string.Equals(effort, panelDefault, StringComparison.Ordinal)
            ? "ayirt-edilemedi"
            : reference.Fingerprint is int f && Fingerprint(own) is int v
                ? (v != f ? "uygulandi" : "dustu")
                : "olculemedi";
}
