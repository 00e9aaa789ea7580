using System.Text.Json.Serialization;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Surfaces;
using PriroTec.Conductor.Surfaces.Store;

namespace PriroTec.Conductor.Probes;

/// <summary>Paged history of probe runs (the receipt record:
/// `S-history/P-list`, `S-history.history-list`), the flat union across
/// models / roles / adapters — `probes` is the one run history. Paging
/// lives in `Limit`/`Offset` (Law 64 shape rule 1; Units 13 / 14). Sorted
/// newest first by the host; no DTO escaping (Law 9).</summary>
public sealed record ProbeRunListView(
    IReadOnlyList<ProbeRunView> Runs,
    int Total,
    int Offset,
    int Limit);

/// <summary>The role verdict lines (`S-live-model/REGION-verdicts`)
/// together with the effective-path gate pairings. `Verdicts` holds one
/// <see cref="RoleVerdictView"/> per model and role; `Paths` holds one
/// <see cref="PathGateView"/> per classified model. No REST DTO
/// — the host emits JSON on IPC and the Tauri client owns the shape
/// (REST_bc § Reply framing; `docs/03_modules.md`). Escaping
/// is forbidden (Law 9).</summary>
public sealed record RoleVerdictListView(
    IReadOnlyList<RoleVerdictView> Verdicts,
    IReadOnlyList<PathGateView> Paths);

/// <summary>One effective-path gate pairing (ontology-query arc Unit 12;
/// `S-models/RES-paths`, RFC-TOPOLOGY-CLASS): a model whose pulled
/// topology declares the path-class vocabulary and which the host has
/// classified. `Class` is the derived
/// `path_class` — `flat_model`, `cot_model`, or `graph_model`
/// (the class rule table:
/// docs/tier2_effective_path_invariant_decision_2026-07-01.md).
/// The gate flags the declared `graph_model` against a source that
/// declares no `[[graph_edges]]` observation (RFC-S-probes). Marker rows
/// (`fabric-bench`, `multi-modal`) carry no such claim and are not gated.
/// Keyed by `model_key` (dynmodel template). No REST DTO — the host emits
/// JSON on IPC and the Tauri client owns the shape (REST_bc § Reply
/// framing); escaping is forbidden (Law 9).</summary>
public sealed record PathGateView(
    string ModelKey,
    string Class,
    string Topology,
    string Reasoning,
    string Reason,
    int CellCount,
    int UnpublishedCount,
    string ReasonCode,
    IReadOnlyDictionary<string, object> ReasonParams,
    IReadOnlyList<CodedPart> ReasonParts);

/// <summary>A single role verdict line as the host projects it from
/// current model admissions, the adapter probe engine, and the
/// probe-runs edge.
/// `ModelKey`/`Role` are the snapshot keys, mirroring the
/// verdicts surface. `CapabilityClass` is the observed class level;
/// `PathClass` is the actual execution path (`flat_model`,
/// `cot_model`, or `graph_model`).
/// `Pinned = true` names the override echo: the row's `model_key` is
/// the proof-owning entry (the `VerdictsAsync` reverse mapping).
/// `Text` is the grounded verdict line for the role. No REST
/// DTO — the host emits JSON on IPC and the Tauri client owns the shape
/// (REST_bc § Reply framing); escaping is forbidden (Law 9).</summary>
public sealed record RoleVerdictView(
    string ModelKey,
    string Role,
    string CapabilityClass,
    string PathClass,
    bool Pinned,
    string Topology,
    string Reasoning,
    string CapabilityReason,
    string PathReason,
    string Text,
    string CapabilityReasonCode,
    IReadOnlyDictionary<string, object> CapabilityReasonParams,
    string PathReasonCode,
    IReadOnlyDictionary<string, object> PathReasonParams,
    IReadOnlyList<CodedPart> PathReasonParts);
