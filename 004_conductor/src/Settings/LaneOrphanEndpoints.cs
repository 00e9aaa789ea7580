/*
 * Two HTTP handlers for a project's orphan lane trees: Get lists the inventory and Clean removes
 * what can be removed. Both normalize the project name through SettingsEndpoints.Required and
 * collect that project's checkout paths. They pass these to LaneTreeRemovalService and shape the
 * result into anonymous response objects. OrphanView is shared by Get's tree list and Clean's kept
 * list. It reports HasDirt when the dirty text is non-empty and splits that text into trimmed,
 * non-blank lines.
 */
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Errors;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Settings;

/// <summary>Sahipsiz lane ağaçları: GET envanteri listeler, POST temizler.</summary>
public static class LaneOrphanEndpoints
{
    /// <summary>Projenin checkout'larındaki sahipsiz ağaçların envanteri.</summary>
    public static async Task<IResult> Get(
        string project,
        LaneTreeRemovalService removals,
        IProjectCheckoutStore checkouts,
        CancellationToken ct)
    {
        // An empty project name is rejected with the code "lane.project.required" before any
        // checkout is read.
        var normalized = SettingsEndpoints.Required(project, "lane.project.required", "proje");
        // Checkout paths are materialized into a list before the asynchronous call.
        var gozden = await removals.InventoryOrphanTreesAsync(
            normalized, checkouts.ListFor(normalized).Select(c => c.Path).ToList(), ct);

        // Each hold tuple is flattened: its first item becomes the lane name, and branch, tip and
        // accepted come from the second item.
        return Results.Ok(new
        {
            gozden.Project,
            gozden.Clones,
            Trees = gozden.Trees.Select(OrphanView),
            holds = gozden.Holds.Select(h => new
            {
                lane = h.Item1,
                h.Item2.Branch,
                h.Item2.Tip,
                accepted = h.Item2.Accepted
            }),
            gozden.Warnings,
            gozden.WarningParts
        });
    }

    /// <summary>Sahipsiz ağaçları temizler; silinenleri ve kalanları döner.</summary>
    public static async Task<IResult> Clean(
        string project,
        LaneTreeRemovalService removals,
        IProjectCheckoutStore checkouts,
        CancellationToken ct)
    {
        var normalized = SettingsEndpoints.Required(project, "lane.project.required", "proje");
        // Takes the same inputs as Get; removed trees are shaped by
        // SettingsEndpoints.TreeRemovalView, while trees left in place use OrphanView.
        var sonuc = await removals.CleanOrphanTreesAsync(
            normalized, checkouts.ListFor(normalized).Select(c => c.Path).ToList(), ct);

        return Results.Ok(new
        {
            sonuc.Project,
            Removed = sonuc.Removed.Select(SettingsEndpoints.TreeRemovalView),
            Kept = sonuc.Kept.Select(OrphanView),
            sonuc.Warnings,
            sonuc.WarningParts
        });
    }

    /// <summary>Sahipsiz ağacın panel görünümü.</summary>
    private static object OrphanView(OrphanLaneTree t) => new
    {
        t.Path,
        t.ClonePath,
        t.AppKey,
        t.Lane,
        t.LaneBranch,
        t.Exists,
        t.CurrentBranch,
        t.Head,
        t.Locked,
        HasDirt = t.Dirty.Length > 0,
        Dirty = t.Dirty.Length == 0
            ? []
            : t.Dirty.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        t.Unaccepted,
        t.Turns,
        t.Removable,
        t.Blockers,
        t.BlockerParts
    };
}
