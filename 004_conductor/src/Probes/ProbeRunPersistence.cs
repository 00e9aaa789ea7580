/*
 * Moves probe-run records through their lifecycle by returning modified `with` copies: running,
 * completed from an orchestration result, failed, or cancelled at shutdown. It also serializes the
 * orchestration result into the record's JSON columns and derives register cells from it. Warnings
 * are kept twice, as a list of texts in WarningsJson and as coded parts in WarningParts, and the
 * append helpers keep the two lists the same length. Apart from AbandonUnstarted, which writes
 * through the store itself, callers must persist the returned record.
 */
using System.Text.Json;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

public static class ProbeRunPersistence
{
    /// <summary>
    /// Each of these codes serves as both the error code and the message key: the first for
    /// MarkShutdownCancelled, the second for AbandonUnstarted.
    /// </summary>
    public const string ShutdownCancelledCode = "probe.run.shutdown.cancelled";
    public const string StartFailedCode = "probe.run.start.failed";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. Every serialization here and
    /// ReadWarnings share these options, so stored warning lists round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static ProbeRunRecord ApplyOrchestrationResult(
        ProbeRunRecord run,
        RunbookOrchestrationResult result)
    {
        // One timestamp is taken so that UpdatedAt and CompletedAt are identical.
        var now = DateTimeOffset.UtcNow;

        // Orkestratörün döndürmediği her istenen axis burada uyarı olarak ilan edilir.
        var warnings = new List<CodedPart>(ProbeRunWarningCodes.PartsOf(result));
        // The orchestrator's own warnings come first and missing-axis warnings follow, and the
        // WarningsJson texts keep this same order.
        warnings.AddRange(ReconcileRequestedAxes(run, result));
        // The record becomes Completed and any earlier error fields are cleared. In the evidence
        // map, if two axes that have evidence map to the same register axis, ToDictionary throws
        // and no record is returned.
        return run with
        {
            Status = ProbeRunStatus.Completed,
            OutcomeSummaryJson = JsonSerializer.Serialize(
                new { result.ModelKey, result.GpuIdleAtStart, result.UnloadedCount, result.LoadInstanceId },
                Json),

            EffectiveLoadConfigJson = result.EffectiveConfig == null
                ? null
                : JsonSerializer.Serialize(result.EffectiveConfig, Json),

            DiskLoadConfigJson = result.DiskConfig == null
                ? null
                : JsonSerializer.Serialize(result.DiskConfig, Json),

            AxisResultsJson = JsonSerializer.Serialize(
                result.Axes.Select(a => new
                {
                    a.AxisId,
                    Outcome = a.Outcome.ToString(),
                    a.EvidencePath,
                    a.ExitCode,
                    a.Detail,
                    a.DetailNote?.Code,
                    a.DetailNote?.Params,
                    Details = ProbeNotes.Parts(a.DetailNote),
                }),
                Json),

            WarningsJson = JsonSerializer.Serialize(warnings.Select(w => w.Text), Json),
            WarningParts = warnings,

            EvidencePathsJson = JsonSerializer.Serialize(
                result.Axes
                    .Where(a => a.EvidencePath is not null)
                    .ToDictionary(
                        a => ProbeOutcomeMapper.ToRegisterAxis(a.AxisId),
                        a => a.EvidencePath),
                Json),

            Error = null,
            ErrorCode = null,
            ErrorParams = null,
            UpdatedAt = now,
            CompletedAt = now,
        };
    }

    /// <summary>
    /// Each requested axis is compared with every produced axis through SameAxis, not by plain
    /// string equality. For example, requested [a, b] with produced [a] yields one warning whose
    /// axis parameter is b. A requested axis that appears twice yields two warnings.
    /// </summary>
    private static IReadOnlyList<CodedPart> ReconcileRequestedAxes(ProbeRunRecord run, RunbookOrchestrationResult result)
    {
        var missing = run.Axes
            .Where(requested => !result.Axes.Any(produced => MeasurementAxisIds.SameAxis(produced.AxisId, requested)))
            .ToList();
        return missing
            .Select(axis => CodedText.Of(
                    "probe.run.warning.axis.missing",
                    ConductorMessages.Text("probe.run.warning.axis.missing", ("axis", axis)),
                    ("axis", axis))
                .Part("warnings"))
            .ToArray();
    }

    /// <summary>
    /// Orkestrasyon sonucundan kanonik tablo hücreleri üretir; yalnız bir sınıfa eşlenen
    /// eksenler hücre olur.
    /// </summary>
    public static IEnumerable<ProbeRegisterCell> ToRegisterCells(
        string modelKey, string runId, RunbookOrchestrationResult result, DateTimeOffset updatedAt)
    {
        // This is a lazy iterator, so evidence files are read only when the caller enumerates the
        // cells, and again on each enumeration.
        foreach (var a in result.Axes)
        {
            // The review axis never becomes a register cell, whatever its outcome.
            if (MeasurementAxisIds.SameAxis(a.AxisId, "kabiliyet/review")) continue;

            var klass = ProbeOutcomeMapper.ToRegisterClass(a.Outcome);
            // Outcomes that ToRegisterClass maps to null produce no cell.
            if (klass is null) continue;

            // The evidence file is read even when the axis already carries both Topology and
            // Reasoning.
            var cfg = ProbeConfiguration.FromEvidenceFile(a.EvidencePath);
            // Topology/Reasoning önce axis sonucundan, yoksa kanıt dosyasından alınır.
            var topology = !string.IsNullOrWhiteSpace(a.Topology) ? a.Topology : cfg.Topology;
            var reasoning = !string.IsNullOrWhiteSpace(a.Reasoning) ? a.Reasoning : cfg.Reasoning;
            // Every cell is stamped as a single set from the orchestrator and anchored to the run.
            // A blank Detail is stored as null.
            yield return new ProbeRegisterCell(
                ModelKey: modelKey,
                Axis: ProbeOutcomeMapper.ToRegisterAxis(a.AxisId),
                Topology: topology,
                Reasoning: reasoning,
                ResultClass: klass,
                ScoreText: a.ScoreText,
                EvidenceRef: PriroTec.ProbeSuite.Orchestration.EvidenceRefPolicy.RunAnchor(runId),
                KorNoktaKatkisi: null,
                Source: "orchestrator",
                DiskConfigHash: result.DiskConfig?.ContentHash,
                UpdatedAt: updatedAt,
                SetCount: 1,
                null,
                !string.IsNullOrWhiteSpace(a.Detail) ? a.Detail : null)
                    .WithNotes(a.ScoreNote, a.DetailNote);
        }
    }

    /// <summary>
    /// Only Status and UpdatedAt change, and CompletedAt is left as it was.
    /// </summary>
    public static ProbeRunRecord MarkRunning(ProbeRunRecord run) =>
        run with { Status = ProbeRunStatus.Running, UpdatedAt = DateTimeOffset.UtcNow };

    public static ProbeRunRecord MarkFailed(ProbeRunRecord run, CodedText error)
    {
        var now = DateTimeOffset.UtcNow;
        // WithError runs first, so the Status and timestamps set here override anything it sets.
        return run.WithError(error) with
        {
            Status = ProbeRunStatus.Failed,
            UpdatedAt = now,
            CompletedAt = now,
        };
    }

    /// <summary>
    /// Arka plan taraması sunucu durması nedeniyle iptal edilince — gerçek bir yürütme hatası
    /// DEĞİL, yeniden başlatmayla bilinçli kesilme.
    /// </summary>
    public static ProbeRunRecord MarkShutdownCancelled(ProbeRunRecord run)
    {
        var now = DateTimeOffset.UtcNow;
        // The status is Cancelled rather than Failed, but the error text still records the
        // shutdown code.
        return run.WithError(CodedText.Of(
            ShutdownCancelledCode,
            "probe.run.shutdown.cancelled: " + ConductorMessages.Text(ShutdownCancelledCode))) with
        {
            Status = ProbeRunStatus.Cancelled,
            UpdatedAt = now,
            CompletedAt = now,
        };
    }

    public static void AbandonUnstarted(IProbeRunStore store, string runId, Exception cause)
    {
        try
        {
            // If the run is missing, the method returns quietly. Failures in Get, in message
            // formatting or in Update are all swallowed below.
            var run = store.Get(runId);
            if (run is null) return;
            // The type name and message of the cause go both into the text and into the
            // parameters, for example type=InvalidOperationException.
            store.Update(MarkFailed(run, CodedText.Of(
                StartFailedCode,
                "probe.run.start.failed: " + ConductorMessages.Text(
                    "probe.run.handoff.failed",
                    ("type", cause.GetType().Name),
                    ("error", cause.Message)),
                ("type", cause.GetType().Name),
                ("error", cause.Message))));
        }
        catch (Exception)
        {
            // En iyi çaba: kayıt güncellenemezse olduğu gibi kalır.
        }
    }

    /// <summary>
    /// Each warning is filed under the "warnings" part before the append.
    /// </summary>
    public static ProbeRunRecord AppendWarnings(
        ProbeRunRecord run, IReadOnlyList<CodedText> warnings) =>
        AppendWarningParts(run, warnings.Select(w => w.Part("warnings")).ToList()) with
        {
            UpdatedAt = DateTimeOffset.UtcNow,
        };

    public static ProbeRunRecord AppendWarningParts(
        ProbeRunRecord run, IReadOnlyList<CodedPart> parts)
    {
        var texts = ReadWarnings(run.WarningsJson);
        // Stored parts are reused only when their count matches the texts. Otherwise they are
        // rebuilt from the texts, for example three parts from three stored strings when
        // WarningParts is null.
        var existing = run.WarningParts?.Count == texts.Count
            ? run.WarningParts
            : texts.Select(w => ProbeRunWarningCodes.SuiteText(w).Part("warnings")).ToList();
        // Both lists grow by parts.Count, which keeps texts and parts aligned for the next append.
        return run with
        {
            WarningsJson = JsonSerializer.Serialize(
                texts.Concat(parts.Select(p => p.Text)).ToList(), Json),
            WarningParts = [.. existing, .. parts],
            UpdatedAt = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>Tabloya aktarim dustu: kosu tamam kalir, uyari eklenir.</summary>
    public static ProbeRunRecord WithRegisterImportFailure(ProbeRunRecord run, Exception ex) =>
        AppendWarnings(run, [CodedText.Of(ProbeRunWarningCodes.RegisterWriteFailed,
            ConductorMessages.Text(ProbeRunWarningCodes.RegisterWriteFailed, ("error", ex.Message)), ("error", ex.Message))]);

    /// <summary>
    /// Blank input, malformed JSON or a JSON null all give an empty list. In those cases an append
    /// keeps only the new warnings.
    /// </summary>
    private static List<string> ReadWarnings(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return JsonSerializer.Deserialize<List<string>>(json, Json) ?? []; }
        catch (JsonException) { return []; }
    }
}
