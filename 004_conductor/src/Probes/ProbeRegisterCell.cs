using PriroTec.Conductor.Errors;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// One register row: a (model, axis, topology, reasoning) grain with its evidence reference.
/// Also the projection of an <see cref="PriroTec.ProbeSuite.Orchestration.AssignmentRecord"/> (the
/// spec § 5 live-cell shape); the register <em>field</em> is <see cref="Axis"/>, sourced from that
/// slice's axisId. <see cref="KorNoktaKatkisi"/> and <see cref="DiskConfigHash"/> are the dormant
/// hook columns (graft notes 5 / 9), NULL until the scorecard and disk-hash work land.
/// </summary>
public sealed record ProbeRegisterCell(
    string ModelKey,
    string Axis,
    string Topology,
    string Reasoning,
    string ResultClass,
    string ScoreText,
    string EvidenceRef,
    string? KorNoktaKatkisi,
    string Source,
    string? DiskConfigHash,
    DateTimeOffset UpdatedAt,
    int? SetCount = null,
    string? SourceRunSets = null,
    string? Detail = null)
{
    /// <summary>Structured form of <see cref="ScoreText"/> (tr-28 A3); flat text stays alongside.</summary>
    public CodedText? Score { get; init; }

    /// <summary>
    /// Hashcash parts for <see cref="Score"/> (tr-40); the form an aggregator re-threads when it
    /// combines rows (the decoy probe's wording-leg + functional-leg suffixes).
    /// </summary>
    public IReadOnlyList<CodedPart>? ScoreParts { get; init; }

    /// <summary>Structured form of <see cref="Detail"/> (tr-28 A3).</summary>
    public CodedText? DetailCoded { get; init; }

    /// <summary><see cref="DetailCoded"/>'s hashcash parts (tr-37).</summary>
    public IReadOnlyList<CodedPart>? DetailParts { get; init; }

    /// <summary>Coded + flat form of <see cref="ScoreText"/> and <see cref="Detail"/> together.</summary>
    public ProbeRegisterCell WithNotes(CodedNote score, CodedNote? detail) =>
        this with
        {
            Score = ProbeNotes.Text(score),
            ScoreParts = ProbeNotes.Parts(score),
            DetailCoded = detail is null ? null : ProbeNotes.Text(detail),
            DetailParts = detail is null ? null : ProbeNotes.Parts(detail),
        };
}
