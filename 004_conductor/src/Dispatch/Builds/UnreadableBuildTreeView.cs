namespace PriroTec.Conductor.Dispatch.Builds;

public sealed class UnreadableBuildTreeView : IBuildTreeView
{
    private readonly string label;
    private readonly string reason;

    public UnreadableBuildTreeView(string label, string reason)
    {
        this.label = label;
        this.reason = reason;
    }

    public string Label => label;

    public string? Read(string path) => throw new IOException(reason);

    public IReadOnlyList<string> FilesIn(string dir) => throw new IOException(reason);

    /// <summary>
    /// <c>null</c>, with <see cref="FilesAbsence"/> saying why: the tree could not be read, and an empty list
    /// would read as a tree with no files.
    /// </summary>
    public IReadOnlyList<string>? Files => null;

    /// <summary>Why <see cref="Files"/> is absent.</summary>
    public string FilesAbsence => reason;

    public IReadOnlyList<string> ImportSources(string dir) => throw new IOException(reason);
}
