using System;
using System.Collections.Generic;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// One acceptance-item scoring outcome persisted once per probe-axis item per run —
/// directly at execution completion (classic-attempt run-set axes, upserted from the
/// §23.1 per-item file at terminal compose), or from a registry state row for memory-axis
/// runs (conductor.md §23) — the ingredient of the "Why this score" drawer (§23.2).
/// </summary>
/// <param name="SetLabel">The source run-set's qualified label, lowercased.</param>
/// <param name="Axis">The 1..4 pillar ordinal (0 when unrecognized, §23).</param>
/// <param name="StepId">The acceptance-item ordinal (e.g. "A1a"); "F-&lt;case-id&gt;" for a
/// dynamic QA case added beyond the standard set (§23.4).</param>
/// <param name="Repeat">The repeat sequence number; 1 for a run with no repeats.</param>
/// <param name="RunId">The probe run's opaque identifier (§22.4).</param>
/// <param name="Expected">The declared expected value for this step (§23.1).</param>
/// <param name="Got">The observed value for this step (§23.1).</param>
/// <param name="Outcome">The UI display state: pass, mismatch, or error (§23.1).</param>
/// <param name="Reason">The graded reason for this step's outcome (§23.1).</param>
/// <param name="Seconds">The measured duration for this step, when a timing step (§23.1).</param>
/// <param name="EvidencePath">The axis run-set's on-disk directory (§23.1).</param>
/// <param name="ImportedAt">When this row was last upserted.</param>
public sealed record ProbeRunStepRecord(
    string SetLabel,
    string Axis,
    string StepId,
    int Repeat,
    string RunId,
    string Expected,
    string Got,
    string Outcome,
    string? Reason,
    double? Seconds,
    string EvidencePath,
    DateTimeOffset ImportedAt)
{
    /// <summary><see cref="Reason"/> as arg-embedded coded-message components.</summary>
    public IReadOnlyList<CodedPart> ReasonParts { get; init; }
}
