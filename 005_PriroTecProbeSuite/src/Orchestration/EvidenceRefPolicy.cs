using System;
using System.Diagnostics.CodeAnalysis;

namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// Kanit referansi POLITIKASI. Kalici kanit: tasinabilir kayit (<c>record/evidence/...</c>) ya da
/// kosum kaydi (<c>run/{runId}</c>). Bos referans, <c>:</c> iceren referans, <c>state/...</c> ve
/// gecersiz <c>run/</c> referansi reddedilir.
/// </summary>
public static class EvidenceRefPolicy
{
    /// <summary>Kosum kaydi referansi: <c>run/{runId}</c>.</summary>
    public const string RunPrefix = "run/";
    /// <summary>Durum dosyasi referansi: <c>state/...</c>; kanit sayilmaz.</summary>
    public const string StatePrefix = "state/";
    public const string Expectation =
        "kanit referansi KALICI bir kayit olmali -- tasinabilir kayit (record/evidence/...) ya da kosum " +
        "kaydi (run/{runId}); yerel dizin kanit SAYILMAZ (runbook R7)";

    /// <summary>
    /// Referansi siniflandirir: gecerli <c>run/{runId}</c> → Kosum; bos, <c>:</c> iceren, <c>state/</c> ile
    /// baslayan ya da gecersiz <c>run/</c> referansi → Reddedilen; diger her sey → Workspace.
    /// </summary>
    public static EvidenceRefKind Classify(string? evidenceRef)
    {
        var candidate = evidenceRef?.Trim();
        if (string.IsNullOrEmpty(candidate)) return EvidenceRefKind.Reddedilen; // bos
        if (candidate.Contains(':', StringComparison.Ordinal)) return EvidenceRefKind.Reddedilen; // mutlak yol ya da sema
        if (candidate.StartsWith(StatePrefix, StringComparison.Ordinal)) return EvidenceRefKind.Reddedilen; // durum dosyasi
        if (candidate.StartsWith(RunPrefix, StringComparison.Ordinal))
        {
            // run/ sonrasi tek, bos olmayan segment olmali.
            return IsRunId(candidate.Substring(RunPrefix.Length))
                ? EvidenceRefKind.Kosum
                : EvidenceRefKind.Reddedilen;
        }

        return EvidenceRefKind.Workspace;
    }

    /// <summary>Referans reddedilen sinifta mi.</summary>
    public static bool IsVolatile([NotNullWhen(false)] string? evidenceRef)
        => Classify(evidenceRef) == EvidenceRefKind.Reddedilen;

    /// <summary>Kosum kaydi referansi: <c>run/{runId}</c>.</summary>
    public static string RunAnchor(string runId) => RunPrefix + runId.Trim();

    /// <summary>Gecerli <c>run/{runId}</c> referansinin run-id'si; diger referanslarda null.</summary>
    public static string? RunIdOf(string? evidenceRef)
        => Classify(evidenceRef) == EvidenceRefKind.Kosum
            ? evidenceRef!.Trim().Substring(RunPrefix.Length)
            : null;

    // run/{runId}: tek segment (ic / yok), bos olamaz.
    private static bool IsRunId(string candidate)
        => candidate.Length > 0 && !candidate.Contains('/', StringComparison.Ordinal);

    /// <summary>
    /// Referansin kapsami: <c>run/{runId}</c> → "yerel"; workspace referansi → "tasinabilir";
    /// reddedilen referans → "cozulemez"; bos ya da bosluktan ibaret referans → <c>null</c>.
    /// </summary>
    public static string? ScopeOf(string? evidenceRef)
    {
        if (string.IsNullOrWhiteSpace(evidenceRef)) return null;
        return Classify(evidenceRef) switch
        {
            EvidenceRefKind.Kosum => "yerel",
            EvidenceRefKind.Workspace => "tasinabilir",
            _ => "cozulemez"
        };
    }

    public enum EvidenceRefKind
    {
        Reddedilen,
        Kosum,
        Run = Kosum,
        Workspace,
    }
}
