/*
 * Declares the report returned after a dispatched turn is accepted and its lane merged. It carries
 * branch and commit identity, the merge outcome, alignments and warnings, plus optional build
 * gate, lock wait, key revocation and resolution details. Only AlignedCount and Hints carry an
 * attribute that leaves them out of serialized JSON when null.
 */
using System.Text.Json.Serialization;
using PriroTec.Conductor.Dispatch.Builds;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Result of accepting a dispatched turn and integrating its lane.
/// </summary>
public sealed record AcceptTurnReport(
    string TaskRef,
    int PhaseNumber,
    string AcceptedVia,
    string AcceptanceEvidence,
    string RepoPath,
    string TargetBranch,
    string LaneBranch,
    string LaneCommit,
    bool AlreadyMerged,
    string MergeMessage,
    IReadOnlyList<LaneAlignment> Alignments,
    IReadOnlyList<string> Warnings,
    string Message,
    BuildGateEvaluation? BuildGate = null,
    EffectiveBuildGate? BuildGateConfig = null,
    string? AcceptedAt = null,
    string? ReviewResult = null,
    string? MergeCommit = null,
    RepoRootLockWait? RepoLock = null,
    IReadOnlyList<string>? KeyRevocations = null,
    TurnResolutionView? Resolution = null,
    string? Origin = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int?    AlignedCount = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Hints = null);

/// <summary>
/// Names the repository root whose lock was waited on and the wait in milliseconds, held as a
/// double so fractional waits survive; the report holds it as RepoLock, which defaults to null.
/// </summary>
public sealed record RepoRootLockWait(string RepoRoot, double WaitedMs);
