using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// The outcome for one <c>#test.</c>: its file, its name, the kind of change it makes, and
/// what the test found when the old code was put back beneath it.
/// </summary>
/// <remarks>
/// <see cref="Detail"/> is the first error on the test's file, the first failure of the test,
/// or the reason it was not measured, when there is one.
/// </remarks>
public sealed record BuildOldCodeResult(
    string Path,
    string? Name,
    BuildOldCodeChange Change,
    BuildOldCodeOutcome Outcome,
    string? Detail = null);

/// <summary>
/// The outcomes of one run against its base commit, with the files that were put back and
/// the declarations that could not be determined.
/// </summary>
public sealed record BuildOldCodeReport(
    string BaseCommit,
    IReadOnlyList<BuildOldCodeResult> Results,
    IReadOnlyList<string> Reverted,
    IReadOnlyList<string> Undetermined)
{
    public int Count(BuildOldCodeOutcome outcome) => Results.Count(r => r.Outcome == outcome);

    public string Describe() => ConductorMessages.Text("build.oldcode.summary",
    [
        ("base", BuildChanges.Short(BaseCommit)),
        ("red", Count(BuildOldCodeOutcome.Red)),
        ("green", Count(BuildOldCodeOutcome.Green)),
        ("uncompiled", Count(BuildOldCodeOutcome.Uncompiled)),
        ("skipped", Count(BuildOldCodeOutcome.Skipped)),
        ("unmeasured", Count(BuildOldCodeOutcome.Unmeasured))
    ]);
}

/// <summary>
/// The state of one old-code run: which tests still have no outcome, and which files were
/// put back to the base.
/// </summary>
public sealed class BuildOldCodeRun(BuildOldCode request)
{
    private readonly Dictionary<BuildOldCodeTest, BuildOldCodeResult> results = new();
    private readonly List<string> reverted = new();

    public BuildOldCode Request { get; } = request;

    /// <summary>
    /// The tests that have no outcome yet.
    /// </summary>
    public IEnumerable<BuildOldCodeTest> Open => Request.Tests.Where(t => !results.ContainsKey(t));

    /// <summary>
    /// Reads the test outcomes into the open tests they answer: a load error is uncompiled, a
    /// failure is red, a pass is green, and anything else is skipped. Tests with no matching
    /// outcome stay open.
    /// </summary>
    public void Read(IReadOnlyList<BuildTestOutcome> outcomes)
    {
        foreach (var test in Open.ToList())
        {
            var matched = outcomes.Where(o => BuildTestOutcome.Matches(o, test)).ToList();
            if (matched.Count == 0)
            {
                continue;
            }

            var load = matched.FirstOrDefault(o => o.Kind == BuildTestOutcomeKind.LoadError);
            if (load is not null)
            {
                // The framework did not load the project, so nothing in it could be run.
                Resolve(test, BuildOldCodeOutcome.Uncompiled, load.Message);
                continue;
            }

            var failed = matched.FirstOrDefault(o => o.Kind == BuildTestOutcomeKind.Failed);
            if (failed is not null)
            {
                Resolve(test, BuildOldCodeOutcome.Red, failed.Message);
                continue;
            }

            if (matched.Any(o => o.Kind == BuildTestOutcomeKind.Passed))
            {
                Resolve(test, BuildOldCodeOutcome.Green, null);
                continue;
            }

            Resolve(test, BuildOldCodeOutcome.Skipped, null);
        }
    }

    /// <summary>
    /// The overlaid files, not yet reverted, that the build reported an error on.
    /// </summary>
    public IReadOnlyList<string> Attribute(IEnumerable<BuildDiagnostic> errors)
    {
        var overlay = Request.Overlay.Except(reverted, StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return errors
            .Select(e => Normalize(e.File)).OfType<string>()
            .Where(overlay.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Records the named files as put back to the base, and marks every open test in one of
    /// them as uncompiled, with the first error on that file as the detail.
    /// </summary>
    public void Revert(IReadOnlyList<string> files, IReadOnlyList<BuildDiagnostic> errors)
    {
        foreach (var file in files)
        {
            reverted.Add(file);

            var diagnostic = errors.FirstOrDefault(
                e => string.Equals(Normalize(e.File), file, StringComparison.OrdinalIgnoreCase));

            foreach (var test in Open.Where(t => string.Equals(t.Path, file, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                Resolve(test, BuildOldCodeOutcome.Uncompiled, diagnostic is null ? null : DescribeError(diagnostic));
            }
        }
    }

    /// <summary>
    /// Marks every open test under the spec's path as uncompiled, with the first error as the
    /// detail.
    /// </summary>
    /// <remarks>
    /// <paramref name="stepPath"/> is the spec's overlaid directory, or one named file, which
    /// stands for its directory. An empty scope covers every test.
    /// </remarks>
    public void Uncompiled(string stepPath, IReadOnlyList<BuildDiagnostic> errors)
    {
        var scope = RepoPaths.Relative(stepPath);
        if (Path.HasExtension(scope))
        {
            scope = RepoPaths.Relative(Path.GetDirectoryName(scope) ?? string.Empty);
        }

        var detail = errors.Count == 0 ? null : DescribeError(errors[0]);
        foreach (var test in Open.Where(t => scope.Length == 0 || RepoPaths.Covers(scope, t.Path)).ToList())
        {
            Resolve(test, BuildOldCodeOutcome.Uncompiled, detail);
        }
    }

    /// <summary>
    /// The report of the run: every test that still has no outcome is unmeasured, with the
    /// given reason or a default one.
    /// </summary>
    public BuildOldCodeReport Report(string? unresolvedReason = null)
    {
        var reason = unresolvedReason ?? ConductorMessages.Text("build.oldcode.unmeasured#not.in.report");

        return new BuildOldCodeReport(
            Request.BaseCommit,
            Request.Tests.Select(t =>
                results.TryGetValue(t, out var result)
                    ? result
                    : new BuildOldCodeResult(t.Path, t.Name, t.Change, BuildOldCodeOutcome.Unmeasured, reason)).ToList(),
            reverted.ToList(),
            Request.Undetermined);
    }

    private void Resolve(BuildOldCodeTest test, BuildOldCodeOutcome outcome, string? detail)
        => results[test] = new BuildOldCodeResult(test.Path, test.Name, test.Change, outcome, detail);

    private static string DescribeError(BuildDiagnostic error)
        => $"{error.Code} {Normalize(error.File)}{(error.Line is { } line ? $":{line}" : string.Empty)} {error.Message}".Trim();

    /// <summary>Turns a reported file into a repository-relative path with forward slashes.</summary>
    private static string? Normalize(string? file)
        => string.IsNullOrWhiteSpace(file) ? null : RepoPaths.Relative(file.Replace('\\', '/'));
}
