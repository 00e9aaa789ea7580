/*
 * Immutable view records for a probe register. Each cell carries a model key, axis, topology and
 * reasoning with its result, score text, evidence and source metadata and publication flag.
 * ProbeRegisterView collects the cells.
 */
namespace PriroTec.Conductor.Probes;

using PriroTec.Conductor.Errors;

public sealed record ProbeRegisterCellView(
    string ModelKey,
    string Axis,
    string Topology,
    string Reasoning,
    string ResultClass,
    string ScoreText,
    string EvidenceRef,
    string EvidenceScope,
    string KorNoktaKatkisi,
    string Source,
    string DiskConfigHash,
    DateTimeOffset UpdatedAt,
    int? SetCount,
    string SourceRunSets,
    bool Published,
    string? Detail = null)
{
    /// <summary>
    /// The coded score and detail members are optional init-only companions to ScoreText and
    /// Detail; they stay null unless an object initializer sets them.
    /// </summary>
    public string? ScoreCode { get; init; }
    public IReadOnlyDictionary<string, object?>? ScoreParams { get; init; }
    public IReadOnlyList<CodedPart>? ScoreParts { get; init; }
    public string? DetailCode { get; init; }
    public IReadOnlyDictionary<string, object?>? DetailParams { get; init; }
    public IReadOnlyList<CodedPart>? DetailParts { get; init; }
}

public sealed record ProbeRegisterView(IReadOnlyList<ProbeRegisterCellView> Cells);
