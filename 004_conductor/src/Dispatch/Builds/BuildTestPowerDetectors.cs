using System.Text.RegularExpressions;
using System.Xml;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// The test-power detectors behind <see cref="BuildTestPowerReview"/>.
/// </summary>
/// <remarks>
/// Every detector is a pure function of a change and returns findings; deciding what to do with
/// them and rendering them is the review's business, not the detectors'.
/// </remarks>
public static class BuildTestPowerDetectors
{
    /// <summary>How many lines an attribute may span before its scan stops.</summary>
    private const int AttributeLines = 5;

    /// <summary>
    /// Every detector, in the canonical order a review's findings are grouped in. Binary files are
    /// left out before any detector runs.
    /// </summary>
    public static IEnumerable<BuildTestPowerFinding> Detect(
        IReadOnlyList<BuildDiffFile> files,
        IBuildTreeView? tree = null)
    {
        var text = files.Where(f => !f.Binary).ToList();
        return AssertionPower(text)
            .Concat(NewSkips(text))
            .Concat(UnjustifiedSuppressions(text))
            .Concat(ExpectedFromSubject(text))
            .Concat(DuplicatePackagePins(text, tree))
            .Concat(ProcessGlobalLevers(text))
            .Concat(VitestSetup(text));
    }

    /// <summary>True when <paramref name="file"/> is test code — a source file in a known language under a test path.</summary>
    private static bool IsTestSource(BuildDiffFile file) =>
        BuildTestPowerPatterns.LanguageOf(file.Path) != BuildSourceLanguage.Unknown &&
        BuildSizeReport.RoleOf(file.Path) == BuildFileRole.Test;

    /// <summary>
    /// Changes that remove more assertions or test declarations than they add — the classic way
    /// tests go weak without anyone deleting one.
    /// </summary>
    /// <param name="files">The whole change set.</param>
    public static IEnumerable<BuildTestPowerFinding> AssertionPower(
        IReadOnlyList<BuildDiffFile> files)
    {
        var tests = files.Where(IsTestSource).ToList();

        foreach (var finding in NetDecrease(
            tests,
            code: BuildTestPowerCode.AssertionPowerDecreased,
            what: "assertions",
            pattern: language => language == BuildSourceLanguage.CSharp
                ? BuildTestPowerPatterns.CSharpAssertion
                : BuildTestPowerPatterns.ScriptAssertion))
            yield return finding;

        foreach (var finding in NetDecrease(
            tests,
            code: BuildTestPowerCode.SkippedTestsCountDecreased,
            what: "test declarations",
            pattern: language => language == BuildSourceLanguage.CSharp
                ? BuildTestPowerPatterns.CSharpTestDeclaration
                : BuildTestPowerPatterns.ScriptTestDeclaration))
            yield return finding;
    }

    /// <summary>
    /// A decrease is measured on the whole change set, not per file: moving an assertion from one
    /// test to another is tidying, and a sentinel that only sees single files reads the middle step
    /// of that move as a loss of power.
    /// </summary>
    private static IEnumerable<BuildTestPowerFinding> NetDecrease(
        List<BuildDiffFile> tests,
        BuildTestPowerCode code,
        string what,
        Func<BuildSourceLanguage, Regex> pattern)
    {
        var counted = tests.Select(file =>
        {
            var regex = pattern(BuildTestPowerPatterns.LanguageOf(file.Path));
            return (file.Path, Removed: Count(file.Removed, regex), Added: Count(file.Added, regex));
        }).ToList();

        var total = counted.Sum(c => c.Added - c.Removed);
        if (total >= 0)
            yield break;

        foreach (var (path, removed, added) in counted.Where(c => c.Added < c.Removed))
            yield return new(code, path, null, ConductorMessages.Text("build.power.net.decrease",
                ("what", what), ("removed", removed), ("added", added), ("net", added - removed), ("total", total)));
    }

    private static int Count(IEnumerable<BuildDiffLine> lines, Regex regex) =>
        lines.Count(l => regex.IsMatch(BuildSourceLine.Split(l.Text).Code));

    /// <summary>
    /// Returns the message for the numeric literal a line grew, or <c>null</c> when it loosened nothing.
    /// </summary>
    /// <remarks>
    /// Both the old and the new line must name a limit, and only the literals may differ. An
    /// assertion that changes shape is a different check, not a looser one.
    /// </remarks>
    internal static string? LimitIncrease(string removedText, string addedText)
    {
        var removed = BuildSourceLine.Split(removedText).Code;
        var added = BuildSourceLine.Split(addedText).Code;

        var name = BuildTestPowerPatterns.LimitName.Match(added);
        if (!name.Success || !BuildTestPowerPatterns.LimitName.IsMatch(removed))
            return null;
        if (BuildTestPowerPatterns.NumericLiteral.Replace(removed, "#") !=
            BuildTestPowerPatterns.NumericLiteral.Replace(added, "#"))
            return null;

        var oldNumbers = BuildTestPowerPatterns.NumericLiteral.Matches(removed);
        var newNumbers = BuildTestPowerPatterns.NumericLiteral.Matches(added);
        for (var i = 0; i < newNumbers.Count; i++)
        {
            if (Number(newNumbers[i].Value) > Number(oldNumbers[i].Value))
                return ConductorMessages.Text("build.power.limit.increased",
                    ("name", name.Value), ("old", oldNumbers[i].Value), ("new", newNumbers[i].Value));
        }
        return null;
    }

    private static decimal Number(string literal) =>
        decimal.TryParse(literal.Replace("_", string.Empty),
            System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var n)
            ? n
            : 0m;

    /// <summary>
    /// Marker-based skips added in test code, and any <c>.runsettings</c> file the change set
    /// creates, changes or deletes.
    /// </summary>
    /// <param name="files">The whole change set.</param>
    public static IEnumerable<BuildTestPowerFinding> NewSkips(IReadOnlyList<BuildDiffFile> files)
    {
        foreach (var file in files)
        {
            if (file.Path.EndsWith(".runsettings", StringComparison.OrdinalIgnoreCase))
            {
                var change = file.Created
                    ? ConductorMessages.Text("build.power.runsettings#part.created")
                    : file.Deleted
                        ? ConductorMessages.Text("build.power.runsettings#part.deleted")
                        : ConductorMessages.Text("build.power.runsettings#part.changed");

                yield return new(BuildTestPowerCode.RunSettingsChanged, file.Path, null,
                    ConductorMessages.Text("build.power.runsettings",
                        ("change", change), ("added", file.Added.Count()), ("removed", file.Removed.Count())));
                continue;
            }

            if (!IsTestSource(file))
                continue;

            var language = BuildTestPowerPatterns.LanguageOf(file.Path);
            var skips = language == BuildSourceLanguage.CSharp
                ? BuildTestPowerPatterns.CSharpSkip
                : BuildTestPowerPatterns.ScriptSkip;

            foreach (var line in file.Added)
            {
                var code = BuildSourceLine.Split(line.Text).Code;
                var match = skips.Select(p => p.Match(code)).FirstOrDefault(m => m.Success);
                if (match is null)
                    continue;

                yield return new(BuildTestPowerCode.NewSkip, file.Path, line.Number,
                    ConductorMessages.Text("build.power.new.skip", ("match", match.Value.Trim())));
            }
        }
    }

    /// <summary>
    /// Comments and attributes that suppress analyzers or lint rules inside the change set,
    /// flagged for lacking an explanation.
    /// </summary>
    /// <remarks>
    /// <para>The findings are these and nothing more:</para>
    /// <list type="bullet">
    /// <item><description><see cref="BuildTestPowerCode.PragmaUnexplained"/> — a <c>#pragma warning disable</c> with no reason on the line or a comment line immediately above.</description></item>
    /// <item><description><see cref="BuildTestPowerCode.SuppressionUnjustified"/> — a <c>[SuppressMessage]</c> whose attribute carries no non-empty <c>Justification</c>.</description></item>
    /// <item><description><see cref="BuildTestPowerCode.EslintDisableUnjustified"/> — an <c>eslint-disable</c> comment with no <c>-- reason</c>, in script code or in a Vue template.</description></item>
    /// <item><description><see cref="BuildTestPowerCode.UnexplainedTsDirective"/> — a <c>@ts-ignore</c>, <c>@ts-expect-error</c> or <c>@ts-nocheck</c> with nothing following it on its line.</description></item>
    /// </list>
    /// <para>
    /// This detector does not audit general code quality, severity downgrades, <c>&lt;NoWarn&gt;</c>
    /// entries, or build-warning patterns. Those are different jobs with different noise levels.
    /// </para>
    /// </remarks>
    public static IEnumerable<BuildTestPowerFinding> UnjustifiedSuppressions(IReadOnlyList<BuildDiffFile> files)
    {
        foreach (var file in files)
        {
            var language = BuildTestPowerPatterns.LanguageOf(file.Path);
            if (language == BuildSourceLanguage.Unknown)
                continue;

            var vue = file.Path.EndsWith(".vue", StringComparison.OrdinalIgnoreCase);
            foreach (var hunk in file.Hunks)
            {
                for (var i = 0; i < hunk.Added.Count; i++)
                {
                    var unjustified = Suppression(language, hunk.Added, i) ??
                        // A Vue SFC's template half is HTML, where an `eslint-disable` comment is
                        // ESLint's native suppression and its reason sits after a `--`.
                        (vue ? TemplateSuppression(hunk.Added[i].Text) : null);
                    if (unjustified is null)
                        continue;

                    yield return new(unjustified.Value.Code, file.Path, hunk.Added[i].Number, unjustified.Value.Message);
                }
            }
        }
    }

    /// <summary>
    /// The unjustified suppression an HTML comment in a template half carries, or <c>null</c> when
    /// it carries none.
    /// </summary>
    /// <remarks>
    /// The reason is whatever follows the <c>eslint-disable</c> directive inside the comment. The
    /// first comment on the line that goes wanting is the one reported.
    /// </remarks>
    private static (BuildTestPowerCode Code, string Message)? TemplateSuppression(string text)
    {
        foreach (Match comment in BuildTestPowerPatterns.HtmlComment.Matches(text))
        {
            var body = comment.Groups["body"].Value;
            var match = BuildTestPowerPatterns.EslintDisable.Match(body);
            if (match is not { Success: true })
                continue;
            if (BuildTestPowerPatterns.EslintDescription.IsMatch(body[(match.Index + match.Length)..]))
                continue;

            return (BuildTestPowerCode.EslintDisableUnjustified,
                ConductorMessages.Text("build.power.eslint.unjustified", ("comment", comment.Value)));
        }
        return null;
    }

    private static (BuildTestPowerCode Code, string Message)? Suppression(
        BuildSourceLanguage language,
        IReadOnlyList<BuildDiffLine> added,
        int index)
    {
        var line = added[index];
        var split = BuildSourceLine.Split(line.Text);

        if (language == BuildSourceLanguage.CSharp)
        {
            if (BuildTestPowerPatterns.PragmaDisable.IsMatch(split.Code))
            {
                // A reason is on the line, or on a comment line immediately above.
                var explained = split.Comment.Length > 0 ||
                    (index > 0 && BuildSourceLine.Split(added[index - 1].Text).IsCommentOnly);
                return explained ? null : (BuildTestPowerCode.PragmaUnexplained,
                    ConductorMessages.Text("build.power.unexplained", ("directive", split.Code.Trim())));
            }

            if (BuildTestPowerPatterns.SuppressMessage.IsMatch(split.Code))
            {
                // A `[SuppressMessage]` carries its justification as the `Justification` named property;
                // the scan is bounded to the attribute's own few lines.
                var (code, text) = Attribute(added, index);
                var justified = BuildTestPowerPatterns.Justification.IsMatch(code) &&
                                !BuildTestPowerPatterns.EmptyJustification.IsMatch(text);
                return justified ? null : (BuildTestPowerCode.SuppressionUnjustified,
                    ConductorMessages.Text("build.power.suppress.unjustified", ("attribute", text.Trim())));
            }
            return null;
        }

        // Script / Vue side.
        var eslint = BuildTestPowerPatterns.EslintDisable.Match(split.Comment);
        if (eslint.Success)
        {
            // `// eslint-disable -- reason` carries its reason after the directive and passes;
            // a bare `// eslint-disable` is the finding.
            var reason = split.Comment[(eslint.Index + eslint.Length)..];
            if (BuildTestPowerPatterns.EslintDescription.IsMatch(reason))
                return null;
            return (BuildTestPowerCode.EslintDisableUnjustified,
                ConductorMessages.Text("build.power.eslint.unjustified", ("comment", split.Comment)));
        }

        var ts = BuildTestPowerPatterns.TsDirective.Match(split.Comment);
        if (ts.Success)
        {
            // `// @ts-expect-error reason` explains itself: whatever follows the directive is the
            // reason. A directive with nothing after it is the finding.
            var rest = split.Comment[(ts.Index + ts.Length)..].Trim([' ', '\t', ':', '-']);
            if (rest.Length > 0)
                return null;
            return (BuildTestPowerCode.UnexplainedTsDirective,
                ConductorMessages.Text("build.power.unexplained", ("directive", ts.Value)));
        }

        return null;
    }

    /// <summary>
    /// Everything an attribute written across several lines covers: from the line it opens on to
    /// the line its parentheses close on, both the code it asserts and the text a human reads.
    /// </summary>
    private static (string Code, string Text) Attribute(IReadOnlyList<BuildDiffLine> added, int index)
    {
        var code = string.Empty;
        var text = string.Empty;
        for (var j = index; j < added.Count && j < index + AttributeLines; j++)
        {
            code += BuildSourceLine.Split(added[j].Text).Code;
            text += added[j].Text;
            if (code.Count(c => c == '(') <= code.Count(c => c == ')'))
                break;
        }
        return (code, text);
    }

    /// <summary>
    /// Assertions that take a member of the subject under test's own type as an argument:
    /// <c>Assert.Equal(Subject.Name, actual.Name)</c>.
    /// </summary>
    /// <remarks>
    /// Types the change set itself declares, framework types and types named like tests are never
    /// taken for the subject.
    /// </remarks>
    public static IEnumerable<BuildTestPowerFinding> ExpectedFromSubject(IReadOnlyList<BuildDiffFile> files)
    {
        // Which types this change set declares in its added lines.
        var testTypes = files
            .SelectMany(f => f.Added)
            .SelectMany(l => BuildTestPowerPatterns.TypeDeclaration.Matches(BuildSourceLine.Split(l.Text).Code))
            .Select(m => m.Groups["name"].Value)
            .ToHashSet(StringComparer.Ordinal);

        Func<string?, bool> isSubjectMember = argument =>
            argument is not null && IsSubjectMember(argument, testTypes);

        foreach (var file in files.Where(IsTestSource).ToList())
        {
            var assertion = BuildTestPowerPatterns.AssertionCall(BuildTestPowerPatterns.LanguageOf(file.Path));
            foreach (var line in file.Added)
            {
                var code = BuildSourceLine.Split(line.Text).Code;
                if (!assertion.Matches(code)
                        .Select(m => FirstArgument(code, m.Index + m.Length))
                        .Any(isSubjectMember))
                    continue;

                yield return new(BuildTestPowerCode.ExpectedFromSubject, file.Path, line.Number,
                    ConductorMessages.Text("build.power.expected.from.subject", ("call", code.Trim())));
            }
        }
    }

    /// <summary>
    /// True when <paramref name="argument"/> is a member access on a type that is neither a
    /// framework type, nor one of <paramref name="testTypes"/>, nor named like a test type.
    /// </summary>
    private static bool IsSubjectMember(string argument, IReadOnlySet<string> testTypes)
    {
        if (BuildTestPowerPatterns.TypeMemberAccess.Match(argument) is not { Success: true } access)
            return false;

        var type = access.Groups["type"].Value;
        return !BuildTestPowerPatterns.FrameworkTypes.Contains(type) &&
               !testTypes.Contains(type) &&
               !BuildTestPowerPatterns.TestTypeSuffixes.Any(s => type.EndsWith(s, StringComparison.Ordinal));
    }

    /// <summary>
    /// The first top-level argument of the call whose argument list begins at
    /// <paramref name="start"/>, or <c>null</c> when it is empty or the list never reaches a
    /// top-level comma or closing parenthesis.
    /// </summary>
    internal static string? FirstArgument(string code, int start)
    {
        var depth = 0;
        for (var i = start; i < code.Length; i++)
        {
            switch (code[i])
            {
                case '(' or '[' or '{':
                    depth++;
                    break;
                case ')' when depth <= 0:
                case ',' when depth == 0:
                    return code[start..i].Trim() is { Length: > 0 } text ? text : null;
                case ']' or '}' when depth <= 0:
                    break;
                case ')' or ']' or '}':
                    depth--;
                    break;
            }
        }
        return null;
    }

    /// <summary>
    /// True when <paramref name="files"/> carries at least one test project — the condition under
    /// which <see cref="DuplicatePackagePins"/> needs the head's project tree.
    /// </summary>
    public static bool NeedsTree(IReadOnlyList<BuildDiffFile> files) => files.Any(IsTestProject);

    /// <summary>True when <paramref name="file"/> is a project file and test code.</summary>
    private static bool IsTestProject(BuildDiffFile file) =>
        !file.Binary && !file.Deleted &&
        file.Path.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase) &&
        BuildSizeReport.RoleOf(file.Path) == BuildFileRole.Test;

    /// <summary>
    /// Packages a test project in the change set references more than once, read from the head's
    /// project tree.
    /// </summary>
    /// <param name="files">The change set.</param>
    /// <param name="tree">The head's project tree. Without one, nothing is read and nothing is found.</param>
    /// <remarks>
    /// A project the tree cannot read, and every reference it cannot resolve, is reported as
    /// <see cref="BuildTestPowerCode.Unmeasured"/> rather than scored.
    /// </remarks>
    public static IEnumerable<BuildTestPowerFinding> DuplicatePackagePins(
        IReadOnlyList<BuildDiffFile> files,
        IBuildTreeView? tree)
    {
        if (tree is null)
            yield break;

        foreach (var file in files.Where(IsTestProject))
        {
            var (references, error) = ReadReferences(tree, file.Path);
            if (references is null)
            {
                yield return Unmeasured(file.Path, error ?? string.Empty);
                continue;
            }

            foreach (var unresolved in references.Unresolved)
                yield return Unmeasured(file.Path, unresolved);

            var pins = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var package in references.Packages)
            {
                if (!pins.TryGetValue(package, out var seen))
                    pins[package] = seen = [];
                seen.Add(package);
            }

            foreach (var pin in pins.Where(p => p.Value.Count > 1).OrderBy(p => p.Key, StringComparer.Ordinal))
                yield return new(BuildTestPowerCode.DuplicatedPackagePin, file.Path, null,
                    ConductorMessages.Text("build.power.package.pin",
                        ("package", pin.Key), ("count", pin.Value.Count)));
        }
    }

    /// <summary>A package-pin measurement that could not be made, with its reason.</summary>
    private static BuildTestPowerFinding Unmeasured(string path, string reason) =>
        new(BuildTestPowerCode.Unmeasured, path, null,
            ConductorMessages.Text("build.power.package.pin.unmeasured", ("reason", reason)));

    /// <summary>
    /// The references <paramref name="project"/> declares in <paramref name="tree"/>, or the reason
    /// they could not be read.
    /// </summary>
    private static (ProjectReferences? References, string? Error) ReadReferences(IBuildTreeView tree, string project)
    {
        try
        {
            var text = tree.Read(project);
            if (text is null)
                return (null, ConductorMessages.Text("build.power.package.pin.unmeasured#part.not.in.tree",
                    ("tree", tree.Label)));

            var (packages, projects, unresolved) = BuildStepGraph.References(project, text);
            return (new ProjectReferences(packages, projects, unresolved), null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException)
        {
            return (null, $"{e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Added lines in test code that set a process-wide lever, such as a culture or timezone
    /// switch, which changes the outcome of every test in the run at once.
    /// </summary>
    /// <param name="files">The whole change set.</param>
    public static IEnumerable<BuildTestPowerFinding> ProcessGlobalLevers(IReadOnlyList<BuildDiffFile> files)
    {
        foreach (var file in files.Where(IsTestSource))
        {
            foreach (var line in file.Added)
            {
                var code = BuildSourceLine.Split(line.Text).Code;
                if (BuildTestPowerPatterns.ProcessGlobalLevers.Match(code) is { Success: true } match)
                    yield return new(BuildTestPowerCode.ProcessGlobalCultureOrTimezone,
                        file.Path, line.Number,
                        ConductorMessages.Text("build.power.process.global", ("match", match.Value.Trim())));
            }
        }
    }

    /// <summary>
    /// Script test files other than the setup file that enable auto-unmount or stub
    /// <c>Teleport</c> in their added lines.
    /// </summary>
    /// <remarks>
    /// Both settings change how components are isolated between tests, so each added line that
    /// carries one is reported.
    /// </remarks>
    public static IEnumerable<BuildTestPowerFinding> VitestSetup(IReadOnlyList<BuildDiffFile> files)
    {
        foreach (var file in files.Where(f => IsTestSource(f) &&
                     BuildTestPowerPatterns.LanguageOf(f.Path) == BuildSourceLanguage.Script &&
                     !BuildTestPowerPatterns.IsSetupFile(f.Path)))
        {
            foreach (var line in file.Added)
            {
                var code = BuildSourceLine.Split(line.Text).Code;
                if (BuildTestPowerPatterns.EnableAutoUnmount.IsMatch(code))
                {
                    yield return new(BuildTestPowerCode.VitestEnableAutoUnmount,
                        file.Path, line.Number,
                        ConductorMessages.Text("build.power.auto.unmount"));
                }

                if (BuildTestPowerPatterns.TeleportStub.Match(code) is { Success: true } stub)
                    yield return new(BuildTestPowerCode.TeleportStubbed,
                        file.Path, line.Number,
                        ConductorMessages.Text("build.power.teleport.stub", ("stub", stub.Value.Trim())));
            }
        }
    }

    /// <summary>The packages, projects and unresolved references a project file declares.</summary>
    private sealed record ProjectReferences(
        IReadOnlyList<string> Packages,
        IReadOnlyList<string> Projects,
        IReadOnlyList<string> Unresolved);
}
