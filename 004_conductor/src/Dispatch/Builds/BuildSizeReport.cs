using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// BuildSizeReport is the oversized-file report one dispatch's build check owes the Worker: whether the
/// change crossed or grew any C# file whose new size passed the configured threshold. It carries the gate's
/// <see cref="Threshold"/> and the comparison <see cref="Range"/> as configured, and either a count of the
/// files checked or the reason none could be.
/// </summary>
/// <param name="Threshold">The line count above which a committed file is oversized, as configured.</param>
/// <param name="Range">The committed-change range compared, as configured; <c>null</c> when none was given.</param>
/// <param name="Checked">How many C# files the change added or modified; <c>null</c> when the change was not measured.</param>
/// <param name="Total">
/// How many crossed or grew in all; <c>null</c> when the change was never measured. <see cref="Files"/> may sit trimmed
/// below it and must not be read as the whole.
/// </param>
/// <param name="Files">The oversized entries, in path order; <c>null</c> when the change was not measured.</param>
/// <param name="Absence">Why this carries no verdict; <c>null</c> when it does.</param>
public sealed record BuildSizeReport(
    int Threshold,
    string? Range = null,
    int? Checked = null,
    int? Total = null,
    IReadOnlyList<BuildFileSize>? Files = null,
    string? Absence = null)
{
    /// <summary>The most entries one report carries, so a change that rewrites whole trees does not flood the Worker.</summary>
    public const int MaxReported = 10;

    /// <summary>The only extension the gate measures.</summary>
    public const string Extension = ".cs";

    /// <summary>The absence message for a range that could not be reached.</summary>
    public static string NotReachedAbsence => ConductorMessages.Text("build.size.not.reached");

    /// <summary>
    /// Builds the report that carries no verdict — the change was never measured. Distinct from a measured
    /// change with no oversized files, so the Worker is never judged on a check that did not run.
    /// </summary>
    /// <param name="threshold">The line count above which a committed file is oversized, as configured.</param>
    /// <param name="absence">Why no verdict could be read.</param>
    /// <param name="range">The comparison range that would have been measured, as configured.</param>
    public static BuildSizeReport Unmeasured(int threshold, string absence, string? range = null) =>
        new(threshold, range, Absence: absence);

    /// <summary>
    /// Builds the report over one changed file set, given the line count of each file before and after the change.
    /// A change counts the C# files it added or modified, and each is read against its baseline line count.
    /// A renamed file is read under its new name with the baseline of its old name.
    /// </summary>
    /// <param name="changes">What the change touches, as the Worker committed it.</param>
    /// <param name="baseline">The line count of each path before the range; a path missing here counts as zero lines.</param>
    /// <param name="head">The line count of each file as the change leaves it; a path missing here is not reported.</param>
    /// <param name="threshold">The line count above which a committed file is oversized.</param>
    /// <param name="renames">Maps a path the change names to the path it had before, for the baseline lookup.</param>
    public static BuildSizeReport Measure(
        BuildChanges changes,
        IReadOnlyDictionary<string, int> baseline,
        IReadOnlyDictionary<string, int> head,
        int threshold,
        IReadOnlyDictionary<string, string>? renames = null)
    {
        var paths = SourcePaths(changes);
        var files = paths.Select(path => Classify(
            path,
            baseline.GetValueOrDefault(renames is not null && renames.TryGetValue(path, out var was) ? was : path),
            head.TryGetValue(path, out var size) ? size : null,
            threshold)).OfType<BuildFileSize>().ToList();
        return new(threshold, changes.Range, paths.Count, files.Count, files);
    }

    /// <summary>
    /// The renames one NUL-separated <c>git diff --name-status -z</c> output names, as the path before and the path after.
    /// A <c>C</c> or <c>R</c> status is followed by two paths, the destination last; only renames are kept. Any other
    /// status is followed by one path, which is skipped.
    /// </summary>
    public static IReadOnlyList<(string Was, string Is)> ParseRenames(string output)
    {
        var fields = output.Split('\0', StringSplitOptions.None);
        var renames = new List<(string Was, string Is)>();
        for (var i = 0; i < fields.Length; i++)
        {
            var field = fields[i];
            if (field.Length is 0) continue;
            if (field[0] is 'C' or 'R')
            {
                if (i + 2 >= fields.Length) break;
                if (field[0] is 'R') renames.Add((fields[i + 1], fields[i + 2]));
                i += 2;
            }
            else
            {
                i++;
            }
        }
        return renames;
    }

    /// <summary>
    /// The committed C# files among <paramref name="changes"/>, in ordinal order, so every reader of the set
    /// numbers its paths the same way.
    /// </summary>
    public static IReadOnlyList<string> SourcePaths(BuildChanges changes) =>
        changes.Paths.Where(p => p.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Classifies one changed C# file by its line count before the range against the line count it ends with.
    /// <see cref="BuildSizeChange.Crossed"/> when the baseline was at or below the threshold,
    /// <see cref="BuildSizeChange.Grew"/> when it was already above and the change grew it; <c>null</c> when the
    /// file ends at or below the threshold, did not grow, or its head size could not be read.
    /// </summary>
    public static BuildFileSize? Classify(string path, int baseline, int? head, int threshold)
    {
        if (head is not { } end || end <= threshold) return null;
        if (baseline <= threshold) return new(path, baseline, end, threshold, RoleOf(path), BuildSizeChange.Crossed);
        return end <= baseline ? null : new(path, baseline, end, threshold, RoleOf(path), BuildSizeChange.Grew);
    }

    /// <summary>
    /// Where a file serves the suite by name: under a path part or a file name that marks it a test.
    /// Conventional rather than a filter either way — both roles are reported, so misclassification costs a
    /// skim, not a verdict.
    /// </summary>
    public static BuildFileRole RoleOf(string path)
    {
        var parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is not 0 && parts[^1].EndsWith("Tests.cs", StringComparison.OrdinalIgnoreCase))
            return BuildFileRole.Test;
        if (parts.Length is not 0
            && Path.GetFileNameWithoutExtension(parts[^1]) is var stem && (stem.EndsWith(".spec", StringComparison.OrdinalIgnoreCase)
                || stem.EndsWith(".test", StringComparison.OrdinalIgnoreCase)))
            return BuildFileRole.Test;
        return parts.SkipLast(1).Any(IsTestDirectory) ? BuildFileRole.Test : BuildFileRole.Production;
    }

    private static bool IsTestDirectory(string segment)
    {
        var lower = segment.ToLowerInvariant();
        return lower is "test" or "tests" || lower.EndsWith(".tests", StringComparison.Ordinal)
            || lower.EndsWith("-tests", StringComparison.Ordinal)
            || lower.EndsWith(".test", StringComparison.Ordinal)
            || lower.EndsWith("-test", StringComparison.Ordinal);
    }

    /// <summary>A copy with at most <paramref name="limit"/> entries, in the order <see cref="Measure(BuildChanges, IReadOnlyDictionary{string, int}, IReadOnlyDictionary{string, int}, int, IReadOnlyDictionary{string, string}?)"/> produced them.</summary>
    public BuildSizeReport Trim(int limit = MaxReported) =>
        Files is not { } files || files.Count <= limit ? this : this with { Files = files.Take(limit).ToList() };

    /// <summary>One line, for the post's message.</summary>
    /// <remarks>
    /// No verdict is never reported as no files: <see cref="Total"/> is tested as well as <see cref="Files"/>, and an
    /// unmeasured report states its absence instead.
    /// </remarks>
    public string Describe()
    {
        if (Files is null || Total is null)
            return ConductorMessages.Text("build.size.unmeasured", ("reason", Absence ?? ConductorMessages.Text("build.report.no.reason")));
        if (Total is 0)
            return ConductorMessages.Text("build.size.none",
                ("threshold", Threshold), ("checked", Checked), ("extension", Extension));
        var production = Files.Count(f => f.Role is BuildFileRole.Production);
        var lines = Files.Take(MaxReported).Select(f =>
            $"{f.Path} {f.Baseline}->{f.Head} {Change(f.Change)} [{Role(f.Role)}]");
        var trimmed = Total > MaxReported ? $" {ConductorMessages.Text("build.report.trimmed", ("count", MaxReported))}" : string.Empty;
        return ConductorMessages.Text("build.size.files",
            ("threshold", Threshold), ("total", Total), ("production", production), ("test", Files.Count - production), ("trimmed", trimmed))
            + " -- " + string.Join(" ; ", lines);
    }

    private static string Change(BuildSizeChange change) =>
        change is BuildSizeChange.Crossed
            ? ConductorMessages.Text("build.size.files#part.crossed")
            : ConductorMessages.Text("build.size.files#part.grew");

    private static string Role(BuildFileRole role) =>
        role is BuildFileRole.Production
            ? ConductorMessages.Text("build.size.files#part.role.production")
            : ConductorMessages.Text("build.size.files#part.role.test");
}
