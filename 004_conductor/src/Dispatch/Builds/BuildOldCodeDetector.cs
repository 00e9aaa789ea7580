using System.Text.RegularExpressions;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// Recognition of the test declarations a diff adds, per language.
/// </summary>
public static class BuildOldCodeDetector
{
    /// <summary>
    /// How far below a test attribute the method declaration under it is looked for.
    /// </summary>
    public const int MethodLookahead = 15;

    private const RegexOptions Options = RegexOptions.CultureInvariant;

    // A namespace declaration.
    private static readonly Regex Namespace = new(
        @"^\s*namespace\s+(?<name>[A-Za-z_][\w.]*)",
        Options);

    // A declaration of a type, and a method declaration.
    private static readonly Regex TypeDeclaration = new(
        @"\b(?:class|record|struct)\s+(?<name>[A-Za-z_]\w*)",
        Options);

    private static readonly Regex Method = new(
        @"^\s*(?:(?:public|private|protected|internal|static|async|override|virtual|unsafe|new|sealed)\s+)*[\w<>\[\],.?]+\s+(?<name>[A-Za-z_]\w*)\s*[(<]",
        Options);

    // A mocha/jest test: it('title', ...), test('title', ...), including .each/.only/.skip
    // and the backtick form.
    private static readonly Regex ScriptTitle = new(
        @"(?<![\w.$])(?:it|test)(?:\.\w+)*\s*\(\s*(?<q>['""`])(?<title>(?:\\.|(?!\k<q>).)*)\k<q>",
        Options);

    /// <summary>
    /// The tests one file's diff adds or changes, and notes on what could not be determined:
    /// a test declaration without a name, or added lines in a file that declares no test.
    /// </summary>
    public static (IReadOnlyList<BuildOldCodeTest> Tests, IReadOnlyList<string> Undetermined) Detect(
        BuildDiffFile file, string content)
    {
        var language = BuildTestPowerPatterns.LanguageOf(file.Path);
        if (language is BuildSourceLanguage.None || file.Binary || file.Deleted)
        {
            return ([], []);
        }

        var lines = content.Replace("\r", string.Empty).Split('\n');
        var added = file.Added.Select(l => l.Number).ToHashSet();
        var declaration = language is BuildSourceLanguage.CSharp
            ? BuildTestPowerPatterns.CSharpTestDeclaration
            : BuildTestPowerPatterns.ScriptTestDeclaration;

        var found = Enumerable.Range(0, lines.Length)
            .Where(i => !lines[i].TrimStart().StartsWith("//", StringComparison.Ordinal))
            .Where(i => declaration.IsMatch(lines[i]))
            .ToList();

        // The file's namespace, carried with each C# test.
        var ns = language is BuildSourceLanguage.CSharp
            ? lines.Select(l => Namespace.Match(l)).FirstOrDefault(m => m.Success)?.Groups["name"].Value
            : null;

        var tests = new List<BuildOldCodeTest>();
        var undetermined = new List<string>();
        var covered = new HashSet<int>();
        for (var t = 0; t < found.Count; t++)
        {
            var line = found[t];
            var next = t + 1 < found.Count ? found[t + 1] - 1 : lines.Length - 1;

            string? name;
            int headerNumber;
            if (language is BuildSourceLanguage.CSharp)
            {
                (name, headerNumber) = CSharpName(lines, line);
            }
            else
            {
                (name, headerNumber) = ScriptName(lines, line);
            }

            var added_ = Enumerable.Range(line + 1, next - line + 1).Where(added.Contains).ToList();
            if (added_.Count == 0)
            {
                // A test with no added line is not one the diff declares.
                continue;
            }

            covered.UnionWith(added_);

            if (name is null)
            {
                undetermined.Add(ConductorMessages.Text("build.oldcode.undetermined#name", [("path", file.Path), ("line", line + 1)]));
                continue;
            }

            // A test whose declaration or method line is added is new; otherwise an existing
            // test was changed.
            var change = added.Contains(headerNumber + 1) || added.Contains(line + 1)
                ? BuildOldCodeChange.New
                : BuildOldCodeChange.Existing;

            if (tests.All(t => t.Name != name))
            {
                tests.Add(new BuildOldCodeTest(file.Path, name, change, line + 1, ns));
            }
        }

        // Non-blank added lines that reach no test, in a file where no test was found.
        if (added.Except(covered).Any(n => n >= 1 && n <= lines.Length && lines[n - 1].Trim().Length > 0) && tests.Count == 0)
        {
            undetermined.Add(ConductorMessages.Text("build.oldcode.undetermined#no.test", [("path", file.Path)]));
        }

        return (tests, undetermined);
    }

    private static (string? Name, int Line) CSharpName(string[] lines, int start)
    {
        // The first line at or under the attribute that is not blank, an attribute or a
        // comment must be the method declaration.
        string? method = null;
        var line = start;
        for (var i = start; i < lines.Length && i <= start + MethodLookahead; i++)
        {
            // An attribute on the same header line (`[Theory(Skip = "...")] public void Foo()`)
            // is not the method itself: its `(` belongs to the attribute.
            var text = i == start ? lines[i][(lines[i].LastIndexOf(']') + 1)..] : lines[i];
            var trimmed = text.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('[') || trimmed.StartsWith("//", StringComparison.Ordinal))
            {
                continue;
            }

            var match = Method.Match(text);
            if (!match.Success)
            {
                break;
            }

            var name = match.Groups["name"].Value;
            line = i;
            method = name;
            break;
        }

        if (method is null)
        {
            return (null, start);
        }

        // The type the method belongs to: the nearest type header above it. Tests are
        // declared in a class; a record or struct header is accepted as well.
        for (var i = start; i >= 0; i--)
        {
            var match = TypeDeclaration.Match(lines[i]);
            if (match.Success && !lines[i].TrimStart().StartsWith("//", StringComparison.Ordinal))
            {
                return (match.Groups["name"].Value + "." + method, line);
            }
        }

        return (null, start);
    }

    private static (string? Name, int Line) ScriptName(string[] lines, int start)
    {
        var match = ScriptTitle.Match(lines[start]);
        return match.Success
            ? (match.Groups["title"].Value, start)
            : (null, start);
    }
}
