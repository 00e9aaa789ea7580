namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// One line of a git diff, unprefixed, with its line number.
/// </summary>
public sealed record BuildDiffLine(int Number, string Text);

/// <summary>
/// A hunk of a git diff: the lines one change removed and added.
/// </summary>
public sealed record BuildDiffHunk(IReadOnlyList<BuildDiffLine> Removed, IReadOnlyList<BuildDiffLine> Added);

/// <summary>
/// A file a git diff touches. <see cref="Created"/> and <see cref="Deleted"/> are the whole-file cases;
/// a plain edit has neither set.
/// </summary>
public sealed record BuildDiffFile(
    string Path,
    IReadOnlyList<BuildDiffHunk> Hunks,
    bool Binary = false,
    bool Created = false,
    bool Deleted = false)
{
    public IEnumerable<BuildDiffLine> Added => Hunks.SelectMany(h => h.Added);

    public IEnumerable<BuildDiffLine> Removed => Hunks.SelectMany(h => h.Removed);
}
