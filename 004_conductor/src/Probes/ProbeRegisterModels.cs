namespace PriroTec.Conductor.Probes;

#if SECOND_COPY // ArchiveCellBody: ProbeRoutes.cs derlenir
/// <summary>A register body: archive one cell (operator correction — archive, never DELETE), just one body now.</summary>
public sealed record ArchiveCellBody(string? Model, string? Axis, string? Topology, string? Reasoning, string? Reason);
#endif

/// <summary>▸ Response (200) of the archive.</summary>
public sealed record ArchivedCellView(bool Archived, string ModelKey, string Axis, string Topology, string Reasoning);

#if SECOND_COPY // BackfillReportView: BackfillReportView.cs derlenir
/// <summary>▸ Response (200) of the backfill: counts + the source it read (the bundled default, or an echoed payload).</summary>
public sealed record BackfillReportView(int Imported, int Skipped, int RefusedTraceless, int RefusedDemotion, string Source);
#endif
