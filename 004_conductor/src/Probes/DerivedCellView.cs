using System.Collections.Immutable;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Product-shaped projection of one audit cell. The <see cref="Detail"/> string is preserved
/// verbatim for the evidence panel; the record also carries the codes
/// (<see cref="ScoreCode"/>/<see cref="DetailCode"/>), their interpolation params
/// (<see cref="ScoreParams"/>/<see cref="DetailParams"/>) and structured cause parts
/// (<see cref="ScoreParts"/>/<see cref="DetailParts"/>) so the composed strings need not be re-parsed.
/// All code/params/parts properties are optional.
/// </summary>
/// <param name="Published">Whether the cell's result is published.</param>
public sealed record DerivedCellView(
    string ModelKey,
    string Axis,
    string Topology,
    string Reasoning,
    string ResultClass,
    string ScoreText,
    int SetCount,
    IReadOnlyList<string> SourceRunSets,
    string DiskConfigHash,
    string Detail,
    bool Published)
{
    /// <summary>Code for <see cref="ScoreText"/>.</summary>
    public string? ScoreCode { get; init; }

    /// <summary>Params for <see cref="ScoreText"/> (key→value interpolation map).</summary>
    public IReadOnlyDictionary<string, object>? ScoreParams { get; init; }

    /// <summary>Structured cause parts for <see cref="ScoreText"/>.</summary>
    public IReadOnlyList<CodedPart>? ScoreParts { get; init; }

    /// <summary>Code for <see cref="Detail"/>.</summary>
    public string? DetailCode { get; init; }

    /// <summary>Params for <see cref="Detail"/>.</summary>
    public IReadOnlyDictionary<string, object>? DetailParams { get; init; }

    /// <summary>Structured cause parts for <see cref="Detail"/>.</summary>
    public IReadOnlyList<CodedPart>? DetailParts { get; init; }
}
