using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Errors;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// The legacy <b>migration</b> endpoint: shows, by appsettings, what the old
/// <c>Conductor:LaneRoles</c> / <c>Conductor:Runner:Lanes</c> keys hold, and copies
/// exactly those values into the ledger (spec PR-5 §3).
/// <para>
/// Two-step, by design:
/// </para>
/// <list type="number">
///   <item><description>
///   <b>Dry-run</b> (<c>apply</c> NOT true): computes the plan, echoes it as
///   <c>content</c>, and returns <c>contentHash</c> = sha256 of that CONTENT. Never
///   writes. The hash binds the exact lines a caller will see to the caller's consent.
///   </description></item>
///   <item><description>
///   <b>Write</b> (<c>apply</c> = true): RE-PLANS from the then-current inputs, and
///   writes ONLY if its sha256 equals the presented <c>contentHash</c>. A missing hash
///   and a mismatched one fail differently: the first is "confirm it", the second is
///   "the facts changed".
///   </description></item>
/// </list>
/// <para>
/// This is the one place Conductor reads those keys, and it does so deliberately: a
/// DEPRECATED key can be BROKEN and forbidding its reader would freeze migration
/// permanently (spec NG-11).
/// </para>
/// </summary>
public static class LaneImportEndpoints
{
    public static IResult PostImport(
        string? project, bool? apply, string? contentHash,
        IConfiguration configuration, ILaneSeatStore lanes)
    {
        Build(project, configuration, lanes, out var existing, out var target, out var scan,
            out var plan, out var merged, out var hash, out var content);

        if (plan.BlockedBy is { } blocked)
            throw Failure(blocked, existing, target, scan, plan, hash, content);

        // DRY-RUN. The default, and the answer to "what would this do?".
        if (apply != true)
            return Dry(
                applied: false,
                plan.Writes.Count == 0
                    ? "KURU KOSUM: tasinacak yeni deger yok; deftere dokunulmadi."
                    : $"KURU KOSUM: {plan.Writes.Count} deger tasinacak. Yazmak icin ayni cagriyi " +
                      $"'apply=true&contentHash={hash}' ile tekrarlayin -- yukaridaki 'content' alani " +
                      "deftere BIREBIR yazilacak yuva satirlaridir.",
                existing, target, scan, plan, hash, content);

        // WRITE. The fail-fast hash check runs BEFORE any write, so a stale confirmation
        // is rejected without the ledger moving even once.
        if (!LaneImportRenderer.HashMatches(contentHash, hash))
            throw Failure(
                string.IsNullOrWhiteSpace(contentHash)
                    ? ConductorError.Rejected("lane.import.unconfirmed",
                        "Yazim ONAY ister: once kuru kosum calistirin, donen 'contentHash' degerini " +
                        "'contentHash=' ile geri verin. Onaysiz yazim, gosterilmemis bir icerigi " +
                        "yazmak olurdu.")
                    : ConductorError.Conflict("lane.import.plan.stale",
                        $"Verilen contentHash guncel plana UYMUYOR (beklenen: {hash}). Aradan gecen " +
                        "surede defter ya da eski anahtarlar degismis olabilir; yukaridaki guncel " +
                        "icerigi gozden gecirip yeni hash ile tekrarlayin."),
                existing, target, scan, plan, hash, content);

        // A repeated application already converged (every value "same"); do not redraw
        // the whole ledger for an identity no-op.
        if (plan.Writes.Count == 0)
            return Dry(applied: false,
                "Tasinacak yeni deger yok; deftere DOKUNULMADI.",
                existing, target, scan, plan, hash, content);

        // UpsertAll, not Replace: the lanes the ledger already knows are NOT ours to drop.
        lanes.UpsertAll(merged);

        return Dry(applied: true,
            $"{plan.Writes.Count} deger '{target.Project}' kovasina yazildi ({merged.Count} yuva satiri)." +
            $" Eski anahtarlari ({String.Join(" ve ", new[] { "Conductor:LaneRoles", "Conductor:Runner:Lanes" })}) " +
            "artik appsettings'ten silebilirsiniz; okunmuyorlar.",
            existing, target, scan, plan, hash, content);
    }


    /// <summary>The migration endpoint's planning and hashing.</summary>
    private static void Build(
        string? project, IConfiguration configuration, ILaneSeatStore lanes,
        out LanesConfig existing, out LaneImportTarget target,
        out LegacyLaneScan scan, out LaneImportPlan plan,
        out IReadOnlyList<LaneSeat> merged, out string hash, out string content)
    {
        existing = LaneImportPlanner.ReadLedger(lanes);
        target = LaneImportPlanner.ResolveProject(project, existing);
        scan = LegacyLaneKeys.Scan(configuration);
        plan = LaneImportPlanner.Plan(scan, existing, target.Project);

        merged = LaneImportRenderer.Merge(existing, target.Project, plan.Writes);
        content = LaneImportRenderer.Render(merged);
        hash = LaneImportRenderer.Hash(content);
    }

    /// <summary>
    /// A rejection, WITH the plan attached: the page needs to show the operator the
    /// blocked lines and whether the ledger already holds divergent values for them,
    /// in the same shape as a dry-run body.
    /// </summary>
    private static ConductorException Failure(
        ConductorError error, LanesConfig existing, LaneImportTarget target,
        LegacyLaneScan scan, LaneImportPlan plan, string hash, string content)
    {
        return new ConductorException(error)
        {
            Extensions = Body(false, existing, target, scan, plan, hash, content),
        };
    }

    private static Dictionary<string, object?> Body(
        bool applied,
        LanesConfig existing, LaneImportTarget target, LegacyLaneScan scan,
        LaneImportPlan plan, string hash, string content)
    {
        return new Dictionary<string, object?>
        {
            ["ledger"] = existing.SourcePath,
            ["project"] = target.Project,
            ["projectSource"] = target.Source,
            ["applied"] = applied,
            ["legacy"] = new
            {
                keys = new[] { "Conductor:LaneRoles", "Conductor:Runner:Lanes" },
                values = scan.Values.Count,
                sourcesMeasured = scan.SourcesMeasured,
                sourceConflicts = scan.SourceConflicts,
            },
            ["counts"] = new
            {
                write = plan.Count("write"),
                same = plan.Count("same"),
                conflict = plan.Count("conflict"),
                identityNoop = plan.Count("identity-noop"),
            },
            ["plan"] = plan.Entries,
            ["warnings"] = plan.Warnings,
            ["contentHash"] = hash,
            ["content"] = content,
        };
    }

    private static IResult Dry(
        bool applied, string detail,
        LanesConfig existing, LaneImportTarget target, LegacyLaneScan scan,
        LaneImportPlan plan, string hash, string content)
    {
        var body = Body(applied, existing, target, scan, plan, hash, content);
        body["detail"] = detail;

        return Results.Ok(body);
    }
}
