/*
 * Builds a read-only preview of removing one lane, from the project and lane query values. The
 * values are checked first. `LaneTreeRemovalService` then produces a removal gate, which is
 * flattened into an anonymous response object. A refusal is converted to a `CodedError`, so the
 * client gets the plain message plus a machine-readable code and parameters. Each measured
 * worktree is shaped by `TreeView`.
 */
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Errors;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Settings
{
    /// <summary>
    /// Şerit silme önizlemesi — salt okunur, hiçbir şey yazılmıyor.
    /// <para>
    /// <c>GET /api/settings/lanes/remove/preview</c> seat kaydına ve diskteki
    /// worktree girdilerine bakar; silinebilirliği, reddin iletisini ve
    /// uyarıları döndürür.
    /// </para>
    /// </summary>
    public static class LaneRemovalPreviewEndpoints
    {
        /// <summary>
        /// Returns 200 with the gate's contents even when removal is refused; refusal is expressed
        /// through `removable` and the refusal fields, not the status code.
        /// </summary>
        public static async Task<IResult> Get(
            string? project, string? lane,
            LaneTreeRemovalService removals, CancellationToken ct)
        {
            // Each query value passes through `SettingsEndpoints.Required` with its own error code
            // and label.
            string proj = SettingsEndpoints.Required(project, "lane.project.required", "proje");
            string laneName = SettingsEndpoints.Required(lane, "lane.name.required", "serit");

            LaneSeatRemovalGate gate = await removals.PreviewLaneSeatRemovalAsync(proj, laneName, ct);

            // With no refusal, the message, code and params all come out null. The message is read
            // from `gate.Refusal` itself, while code and params come from the converted error.
            CodedError? refusal = gate.Refusal is null ? null : CodedError.From(gate.Refusal);
            // Project and lane are echoed from `gate.Seat`, not from the query strings, so the
            // response shows the seat record's own values.
            return Results.Ok(new
            {
                project = gate.Seat.Project,
                lane = gate.Seat.Lane,
                removable = gate.Removable,
                refusal = gate.Refusal?.Message,
                code = refusal?.Code,
                @params = refusal?.Params,
                worktrees = gate.Measured.Select(TreeView),
                warnings = gate.Warnings,
                warningDetails = gate.WarningTexts.Select(w => w.Part("warnings")),
            });
        }

        /// <summary>Ağaç satırı — mevcut branch, şeridin branch'inden farklıysa
        /// ayrı bilgi olarak taşınıyor.</summary>
        private static object TreeView(LaneSeatTreeGate t) => new
        {
            path = t.Measure.WorktreePath,
            branch = t.Measure.LaneBranch,
            currentBranch = t.Measure.CurrentBranch is { } b
                && !string.Equals(b, t.Measure.LaneBranch, StringComparison.Ordinal)
                    ? b : null,
            exists = t.Measure.Exists,
            dirty = WorktreeProvisioner.Lines(t.Measure.Dirty),
            unaccepted = t.Measure.Unaccepted,
        };
    }
}
