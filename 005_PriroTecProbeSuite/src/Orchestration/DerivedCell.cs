using System;
using System.Collections.Generic;

namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// One done cell of the grid — a finished <c>(probe, config, rs)</c> triple with its recorded answer.
///
/// <para>The record names the source run-set of the cell, so every cell is traceable to its evidence.</para>
/// </summary>
public sealed record DerivedCell(
    string ModelKey,
    string Axis,
    string Topology,
    string Reasoning,
    string ResultClass,
    string ScoreText,
    string EvidenceRef,
    string SourceRunSet,
    int RunCount,
    string Detail = "",
    int SetCount = 1,
    IReadOnlyList<string> SourceRunSets = null,
    string SetLabel = null,
    string DiskConfigHash = null,
    long? EffectiveContextLength = null,
    CodedNote ScoreNote = null,
    CodedNote DetailNote = null,
    DateTimeOffset? EvidenceAt = null)
{
    // Kume uzlastirmasi birlesik satiri yerinde gunceller.
    public string Detail { get; set; } = Detail;
    public int RunCount { get; set; } = RunCount;
    public int SetCount { get; set; } = SetCount;
    public IReadOnlyList<string> SourceRunSets { get; set; } = SourceRunSets;
    public string DiskConfigHash { get; set; } = DiskConfigHash;
    public long? EffectiveContextLength { get; set; } = EffectiveContextLength;
}
