namespace PriroTec.Conductor.Dispatch;

/// <summary>Ayristirilan degisiklikler ve ayristirilamayan satirlar.</summary>
public sealed record NumstatParseResult(IReadOnlyList<FileChange> Changes, IReadOnlyList<string> SkippedLines);
