/*
 * Immutable records that carry the result of a probe ledger import: the top-level report nests one
 * evidence report and a list of per-table reports.
 */
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Storage;
using Dapper;
using Microsoft.Data.Sqlite;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Each conflict or collision count sits beside a list of the matching keys or grains, so callers
/// get both totals and details.
/// </summary>
public sealed record ProbeLedgerTableReport(
    string Table,
    int Added,
    int Skipped,
    int Conflicting,
    IReadOnlyList<IReadOnlyDictionary<string, object?>> ConflictKeys,
    int ParentConflicting,
    IReadOnlyList<IReadOnlyDictionary<string, object?>> ParentConflictKeys,
    int AxisColliding,
    IReadOnlyList<Persistence.AxisCollision> AxisCollisionGrains);

/// <summary>
/// Key is a name-to-value dictionary, paired with the field, path and reason for the unresolved
/// entry.
/// </summary>
public sealed record ProbeUnresolvedEvidence(
    string Table,
    IReadOnlyDictionary<string, object?> Key,
    string Field,
    string Path,
    string Reason);

/// <summary>
/// File conflicts are reported as path strings rather than counts.
/// </summary>
public sealed record ProbeEvidenceReport(
    string SourceRoot,
    string TargetRoot,
    int FilesCopied,
    int FilesPresent,
    IReadOnlyList<string> FileConflicts,
    IReadOnlyList<string> FileParentConflicts,
    int Rewritten,
    IReadOnlyList<ProbeUnresolvedEvidence> Unresolved);

public sealed record ProbeLedgerImportReport(
    string SourcePath,
    int SourceVersion,
    int TargetVersion,
    IReadOnlyList<ProbeLedgerTableReport> Tables,
    ProbeEvidenceReport Evidence);
