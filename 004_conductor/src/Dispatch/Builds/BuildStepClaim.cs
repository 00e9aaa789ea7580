using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Errors;


namespace PriroTec.Conductor.Dispatch.Builds;

public sealed record BuildStepClaim(IReadOnlyList<string> Roots, IReadOnlyList<string> InputDirs, IReadOnlyList<string> Gaps,
    IReadOnlyList<BuildStepImport> Imports)
{
    public BuildStepClaim(IReadOnlyList<string> roots, IReadOnlyList<string> inputDirs, IReadOnlyList<string> gaps)
        : this(roots, inputDirs, gaps, Array.Empty<BuildStepImport>()) { }

    public IReadOnlyList<CodedText> GapTexts { get; init; } = Array.Empty<CodedText>();

    // A gap and its reason by construction: the coded gaps are kept in their own list,
    // and `Gaps` keeps the bare texts the existing readers consume.
    public static BuildStepClaim Of(IReadOnlyList<string> roots, IReadOnlyList<string> inputDirs, IEnumerable<CodedText> gaps,
        IReadOnlyList<BuildStepImport>? imports = null)
    {
        var unique = gaps.DistinctBy(g => g.Text, StringComparer.Ordinal).ToList();
        return new BuildStepClaim(roots, inputDirs, unique.Select(g => g.Text).ToList(), imports ?? Array.Empty<BuildStepImport>())
            { GapTexts = unique };

    }
    public bool IsComplete => Gaps.Count == 0;

    public bool Claims(string path)
        => Roots.Any(root => RepoPaths.Covers(root, path))
        || BuildStepGraph.BuildInputNames.Contains(BuildStepGraph.FileName(path))
        && InputDirs.Any(d => BuildStepGraph.Parent(path).Length == 0 || RepoPaths.Covers(BuildStepGraph.Parent(path), d));
}

// One statically-resolved import: who pulled what in, from which directory the file's globs run against.
public sealed record BuildStepImport(string File, int Line, string Specifier, string Target, string Root, string Dir);
