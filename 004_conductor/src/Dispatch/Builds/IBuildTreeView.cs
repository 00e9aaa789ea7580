namespace PriroTec.Conductor.Dispatch.Builds;

/// The project tree, file by file.
public interface IBuildTreeView
{
    string Label { get; }
    string Read(string path);
    IReadOnlyList<string> FilesIn(string dir);

    /// Source files inside the given directory.
    IReadOnlyList<string> ImportSources(string dir)
        => (Files ?? [])
            .Where(f => SourceImports.IsSource(f) && SourceImports.Inside(dir, f))
            .ToList();

    IReadOnlyList<string>? Files { get; }
    string FilesAbsence { get; }
}
