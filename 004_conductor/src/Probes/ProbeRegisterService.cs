using PriroTec.ProbeSuite.Orchestration;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Probes;

#pragma warning disable CS1591 // body + result records mirror the hand-written TS CAs one-to-one

/// <summary>
/// Application service over the probe register: archives one cell (operator
/// correction — archive, never DELETE), and re-imports the bundled baseline on demand. Instance
/// (resolved from the <c>IProbeRegisterStore</c> DI seam, which already carries the byte ceiling —
/// a singleton <c>static</c> could not inject that). <see cref="Register"/> still carries the
/// fresh-run eviction pin its import semantics require; archive stands here alone — routed
/// admission retired with schema v3.
/// </summary>
public sealed class ProbeRegisterService(IProbeRegisterStore register)
{
    private static string DefaultBackfillPath => Path.Combine(
        AppContext.BaseDirectory,
        "Probes",
        "probe-register-backfill.json");

    /// <summary>Archives one cell. Empty model/axis is a 400; a missing cell is a 404.</summary>
    public ProbeOutcome<ArchivedCellView> ArchiveCell(ArchiveCellBody body)
    {
        if (string.IsNullOrWhiteSpace(body.Model) || string.IsNullOrWhiteSpace(body.Axis))
        {
            return ProbeRejection.Invalid(
                "probe.register.grain.required",
                ConductorMessages.Text("probe.register.grain.required"));
        }
        if (string.IsNullOrWhiteSpace(body.Reason))
        {
            return ProbeRejection.Invalid(
                "probe.register.reason.required",
                ConductorMessages.Text("probe.register.reason.required"));
        }

        var axis = MeasurementAxisIds.Normalize(body.Axis);
        var topology = string.IsNullOrWhiteSpace(body.Topology) ? "unknown" : body.Topology.Trim();
        var reasoning = string.IsNullOrWhiteSpace(body.Reasoning) ? "unknown" : body.Reasoning.Trim();
        // Locate the stored row first: the exact-key UPDATE below misses (returns 0) when the
        // request spells the axis as a group alias ("T3" for the codegen row "codegen") or omits a
        // zero reasoning tier. On a hit, act on the stored values; the 404 survives only for
        // genuinely absent cells.
        var cell = register.ByModel(body.Model.Trim()).FirstOrDefault(c =>
            MeasurementAxisIds.SameAxis(c.Axis, axis)
            && string.Equals(c.Topology, topology, StringComparison.OrdinalIgnoreCase)
            && string.Equals(c.Reasoning, reasoning, StringComparison.OrdinalIgnoreCase));
        if (cell is null)
        {
            return CellNotFound(body.Model, axis, topology, reasoning);
        }
        // A published synthetic floor (untested:/excluded: score, e.g. CS1027's
        // affordance alignment) has a representative entry in the derived role pin of its probe — the
        // effective fact cell no archive row removes. Refuse that instead of answering with a pin the
        // next registry derivation silently overrides (cell-carries-role, § 6). Operational floors
        // (env:-only) stay archivable.
        if (RolePinDeriver.Published(cell))
        {
            return ProbeRejection.Conflict(
                "probe.register.cell.published",
                ConductorMessages.Text("probe.register.cell.published"));
        }
        var archived = register.Archive(cell.ModelKey, cell.Axis, cell.Topology, cell.Reasoning, body.Reason.Trim());
        if (!archived) return CellNotFound(body.Model, axis, topology, reasoning);
        return new ArchivedCellView(true, cell.ModelKey, cell.Axis, cell.Topology, cell.Reasoning);
    }

    private static ProbeRejection CellNotFound(string model, string axis, string topology, string reasoning) =>
        ProbeRejection.NotFound(
            "probe.register.cell.not.found",
            ConductorMessages.Text(
                "probe.register.cell.not.found",
                ("model", model), ("axis", axis), ("topology", topology), ("reasoning", reasoning)),
            new { model, axis, topology, reasoning });

    /// <summary>
    /// Re-imports the committed baseline (bundled file, or a pasted JSON body). Refused recomputes
    /// are skipped and counted — a bad echo does not fail the whole import.
    /// </summary>
    public ProbeOutcome<BackfillReportView> Backfill(string payload)
    {
        var importer = new ProbeRegisterBackfillImporter(register);
        var source = string.IsNullOrWhiteSpace(payload) ? "bundled-default" : "request-body";
        try
        {
            var report = string.IsNullOrWhiteSpace(payload)
                ? importer.ImportFromJsonFile(DefaultBackfillPath)
                : importer.ImportFromJson(payload);
            return new BackfillReportView(
                report.Imported,
                report.Skipped,
                report.RefusedTraceless,
                report.RefusedDemotion,
                source);
        }
        catch (FileNotFoundException)
        {
            // Semantic split: the RESOURCE is missing (300 is a valid count), so 404 — never a
            // 400 "payload invalid". The committed file comes back with the next build.
            return ProbeRejection.NotFound(
                "probe.register.backfill.file.not.found",
                ConductorMessages.Text("probe.register.backfill.file.not.found"),
                new { source });
        }
        catch (Exception ex) when (ex is not PriroTec.Conductor.Errors.ConductorException)
        {
            return ProbeRejection.Invalid("probe.register.backfill.failed", ex.Message);
        }
    }
}
