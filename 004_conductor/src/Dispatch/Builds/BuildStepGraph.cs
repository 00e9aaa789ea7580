/*
 * Works out which repo-relative files and directories a build step depends on, and returns them as
 * a BuildStepClaim together with coded gaps for anything it could not pin down. Claim sends
 * npm-script steps to Package, which follows source imports breadth-first from one package into
 * the packages they reach. Every other step goes to a Walk, which reads a solution or project and
 * follows project references breadth-first. Resolve, OutsidePrefix and Collapse turn MSBuild
 * include values into repo-relative paths, and Parent, FileName and Join handle slash-separated
 * relative paths for both routes. Most read and parse failures are recorded as gaps instead of
 * being thrown, so the caller gets a partial claim.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

public static class BuildStepGraph
{
    /// <summary>
    /// The set ignores case, so a file named nuget.config or directory.build.props matches its
    /// entry.
    /// </summary>
    public static readonly IReadOnlySet<string> BuildInputNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Directory.Build.props", "Directory.Build.targets", "Directory.Packages.props", "global.json", "NuGet.config", ".editorconfig",
    };

    /// <summary>
    /// Matches each line of a classic .sln file that starts with a Project( declaration and
    /// captures the second quoted value after the equals sign. Multiline lets ^ anchor at every
    /// line, not only at the start of the file.
    /// </summary>
    private static readonly Regex SolutionProject = new(
        "^Project\\(\"\\{[^}]*\\}\"\\)\\s*=\\s*\"[^\"]*\"\\s*,\\s*\"(?<path>[^\"]+)\"",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// These properties denote a directory, so Expand strips them from the start of a value and
    /// joins the remainder to the owning file's directory.
    /// </summary>
    private static readonly string[] DirectoryProperties = ["$(MSBuildThisFileDirectory)", "$(MSBuildProjectDirectory)", "$(ProjectDir)"];

    public static bool IsSolution(string path) => path.EndsWith(".sln", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Path.GetExtension includes the dot, so the extension must be longer than five characters.
    /// ".csproj" (7) and ".fsproj" match, while a bare ".proj" (5) does not.
    /// </summary>
    public static bool IsProject(string path) => Path.GetExtension(path) is { Length: > 5 } extension && extension.EndsWith("proj", StringComparison.OrdinalIgnoreCase);

    public static bool IsGraphFile(string path) => IsSolution(path) || IsProject(path);

    public static BuildStepClaim Claim(BuildStepSpec step, IBuildTreeView tree)
    {
        // npm steps have no MSBuild graph, so they take the import-scanning route and get no input
        // directories.
        if (step.Kind == BuildStepKind.NpmScript)
        {
            return Package(RepoPaths.Relative(step.Path), tree);
        }
        var walk = new Walk(tree);
        // Only IO and access errors are turned into a gap; the roots and gaps gathered before the
        // failure are kept in the claim.
        try
        {
            walk.Target(RepoPaths.Relative(step.Path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            walk.Gaps.Add(Gap("build.step.gap.graph.unread", ConductorMessages.Text("build.graph.gap.graph.unread", ("tree", tree.Label), ("error", exception.Message)), ("tree", tree.Label), ("error", exception.Message)));
        }
        // The check runs the pinned tool, so the tool manifest is an input to this step.
        if (step.Kind == BuildStepKind.EfPendingModelChanges)
        {
            walk.Roots.Add(".config/dotnet-tools.json");
        }
        // Roots may hold "" when a project sits at the repo root, because Parent returns empty for
        // it; those entries are dropped here. InputDirs keeps its entries, so an empty input
        // directory can remain. Both lists are deduplicated ignoring case.
        return BuildStepClaim.Of(walk.Roots.Where(root => root.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), walk.InputDirs.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), walk.Gaps);
    }

    /// <summary>
    /// Every caller passes the same key/value pairs twice: once to format the message text and once
    /// as structured parameters on the CodedText.
    /// </summary>
    private static CodedText Gap(string code, string text, params (string Key, object? Value)[] parameters) => CodedText.Of(code, text, parameters);

    /// <summary>
    /// Strips a leading U+FEFF character first, so a byte-order mark left in the decoded text does
    /// not reach the XML parser.
    /// </summary>
    private static XDocument Parse(string content) => XDocument.Parse(content.TrimStart('\uFEFF'));

    private static IEnumerable<string> Items(XElement element)
    {
        // A missing Include yields nothing, so Update or Remove items are ignored. For example,
        // "a.csproj; ;b.csproj" gives "a.csproj" and "b.csproj", because blank entries are trimmed
        // and removed.
        return ((string?)element.Attribute("Include") ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// An element counts as conditional when it or any ancestor carries a Condition attribute, or
    /// when it sits in a When or Otherwise branch.
    /// </summary>
    private static bool IsConditional(XElement element) => element.AncestorsAndSelf().Any(e => e.Attribute("Condition") is not null || e.Name.LocalName is "When" or "Otherwise");

    /// <summary>Expands the common MSBuild absolute-directory properties against the owning file.</summary>
    private static string Expand(string dir, string value)
    {
        var slashed = value.Trim().Replace('\\', '/');
        // Only a property at the very start is stripped. For example, dir "src/App" and
        // "$(ProjectDir)\..\Lib\Lib.csproj" become "../Lib/Lib.csproj" and then
        // "src/App/../Lib/Lib.csproj". A property later in the value stays in place for Resolve to
        // reject.
        foreach (var property in DirectoryProperties)
        {
            if (slashed.StartsWith(property, StringComparison.OrdinalIgnoreCase))
            {
                return Join(dir, slashed[property.Length..].TrimStart('/'));
            }
        }
        return Join(dir, slashed);
    }

    /// <summary>A repo-relative target path, or null when it cannot be resolved.</summary>
    private static string? Resolve(string dir, string value)
    {
        // A wildcard or a rooted path cannot be resolved to a single repo-relative target.
        if (value.IndexOfAny(['*', '?']) >= 0 || Path.IsPathRooted(value.Replace('\\', '/')))
        {
            return null;
        }
        var path = Expand(dir, value);
        // A property, metadata or item reference left after expansion is unresolvable.
        if (path.Contains("$(") || path.Contains("%(") || path.Contains("@("))
        {
            return null;
        }
        // Collapse both normalises the path and rejects escapes. For example, dir "src/App" with
        // "..\Lib\Lib.csproj" resolves to "src/Lib/Lib.csproj", while "../../../x.csproj" returns
        // null.
        return Collapse(path);
    }

    /// <summary>
    /// The wildcard-free repo-relative prefix a path reaches outside the directory
    /// `<paramref name="dir" />`. Empty when the prefix is the whole repo; null when the
    /// path does not step out with `..`, leaves the repo, or stays inside.
    /// </summary>
    private static string? OutsidePrefix(string dir, string value)
    {
        var slashed = value.Trim().Replace('\\', '/');
        // Backslashes are already turned into slashes, so "..\Shared\x.cs" also counts as stepping
        // out. A value that only reaches outside through a later ".." segment is not checked.
        var declaresOutside = slashed.StartsWith("../") || DirectoryProperties.Any(p => slashed.StartsWith(p + "../", StringComparison.OrdinalIgnoreCase) || slashed.StartsWith(p + "/../", StringComparison.OrdinalIgnoreCase));
        if (!declaresOutside)
        {
            return null;
        }
        var expanded = Expand(dir, slashed);
        var prefix = Collapse(string.Join('/', expanded.Split('/').TakeWhile(segment => segment.IndexOfAny(['*', '?', '$', '%', '@']) < 0)));
        // A prefix that RepoPaths.Covers places under dir adds nothing beyond the project
        // directory already claimed, so only a prefix it does not cover is returned.
        return (prefix is not null && !RepoPaths.Covers(dir, prefix)) ? prefix : null;
    }

    /// <summary>Collapses `.` and `..` segments; null when the path leaves the repo.</summary>
    private static string? Collapse(string path)
    {
        var segments = new List<string>();
        // Removing empty entries drops a leading slash and doubled slashes. For example,
        // "a/./b/../c" becomes "a/c", "a/.." becomes "" (the repo root), and "a/../.." becomes
        // null.
        foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".")
            {
                continue;
            }
            if (segment == "..")
            {
                if (segments.Count == 0)
                {
                    return null;
                }
                segments.RemoveAt(segments.Count - 1);
            }
            else
            {
                segments.Add(segment);
            }
        }
        return string.Join('/', segments);
    }

    public static string Parent(string path)
    {
        var relative = RepoPaths.Relative(path);
        int index = relative.LastIndexOf('/');
        // Returns empty both for a top-level name and for a path whose only slash comes first. For
        // example, "src/App/App.csproj" gives "src/App", and "App.csproj" gives "".
        return index <= 0 ? string.Empty : relative[..index];
    }

    public static string FileName(string path)
    {
        var relative = RepoPaths.Relative(path);
        // With no slash, LastIndexOf returns -1, so the slice starts at 0 and the whole path is
        // returned.
        return relative[(relative.LastIndexOf('/') + 1)..];
    }

    /// <summary>
    /// An empty directory means the repo root, so the name is returned on its own, with no leading
    /// slash.
    /// </summary>
    public static string Join(string dir, string name) => RepoPaths.Relative(dir) is { Length: > 0 } prefix ? $"{prefix}/{RepoPaths.Relative(name)}" : RepoPaths.Relative(name);

    /// <summary>
    /// The root package, plus the packages and files its source imports pull in.
    /// </summary>
    private static BuildStepClaim Package(string package, IBuildTreeView tree)
    {
        var roots = new List<string> { package };
        var imports = new List<BuildStepImport>();
        var gaps = new List<CodedText>();
        // Breadth-first over packages: every root added below is enqueued once and its own imports
        // are scanned in turn.
        var queue = new Queue<string>([package]);
        while (queue.Count > 0)
        {
            var owner = queue.Dequeue();
            IReadOnlyList<string> sources;
            try
            {
                sources = tree.ImportSources(owner);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                gaps.Add(Gap("build.step.gap.source.scan.unread", ConductorMessages.Text("build.import.gap.scan.unread", ("tree", tree.Label), ("error", exception.Message)), ("tree", tree.Label), ("error", exception.Message)));
                // The owner cannot be scanned, so it stays claimed as a root, but its imports are
                // not followed.
                continue;
            }
            foreach (var file in sources)
            {
                try
                {
                    // A null read is turned into an IOException, so it lands in the same
                    // unparsed-source gap as a real read failure.
                    var content = tree.Read(file) ?? throw new IOException(ConductorMessages.Text("build.import.content.unread"));
                    foreach (var import in SourceImports.Scan(file, content))
                    {
                        var target = SourceImports.Target(file, import.Specifier);
                        if (target is not { Length: > 0 })
                        {
                            // A tree-rooted target: nothing to own or hash.
                            gaps.Add(Gap("build.step.gap.source.import.repo.root", ConductorMessages.Text("build.import.gap.repo.root", ("file", file), ("line", import.Line), ("specifier", import.Specifier)), ("file", file), ("line", import.Line), ("specifier", import.Specifier)));
                            continue;
                        }
                        // Already inside this package: hashed as the package's own source.
                        if (SourceImports.Inside(owner, target))
                        {
                            continue;
                        }
                        var suffix = SourceImports.ResolveTarget(tree, target, SourceImports.DirectoryOnly(import.Specifier), out var isDirectory);
                        if (suffix is null)
                        {
                            gaps.Add(Gap("build.step.gap.source.import.unresolved", ConductorMessages.Text("build.import.gap.unresolved", ("file", file), ("line", import.Line), ("specifier", import.Specifier)), ("file", file), ("line", import.Line), ("specifier", import.Specifier)));
                            continue;
                        }
                        // A file import is attributed to the package around its directory, and a
                        // directory import to the package around the directory itself.
                        var directory = isDirectory ? suffix : Parent(suffix);
                        var owned = PackageOf(tree, directory);
                        // With no enclosing package.json, the resolved path itself becomes the
                        // root.
                        var root = owned ?? suffix;
                        imports.Add(new BuildStepImport(file, import.Line, import.Specifier, suffix, root, owned ?? directory));
                        // A root already inside an earlier root is not added again, which also
                        // stops import cycles from re-queueing packages.
                        if (!roots.Any(r => SourceImports.Inside(r, root)))
                        {
                            roots.Add(root);
                            queue.Enqueue(root);
                        }
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException)
                {
                    gaps.Add(Gap("build.step.gap.source.unparsed", ConductorMessages.Text("build.import.gap.source.unparsed", ("file", file), ("error", exception.Message)), ("file", file), ("error", exception.Message)));
                }
            }
        }
        // Package steps claim no input directories. The import records are deduplicated with their
        // default equality.
        return BuildStepClaim.Of(roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), [], gaps, imports.Distinct().ToList());
    }

    /// <summary>The nearest repo-relative directory at or above <paramref name="dir" /> holding a package.json.</summary>
    private static string? PackageOf(IBuildTreeView tree, string dir)
    {
        // Walks up one directory at a time and stops once the path is empty, so the repo root
        // itself is never checked. For example, "web/app/src" checks "web/app/src", then
        // "web/app", then "web".
        for (var current = dir; current.Length > 0; current = Parent(current))
        {
            if (tree.FilesIn(current).Any(f => FileName(f).Equals("package.json", StringComparison.OrdinalIgnoreCase)))
            {
                return current;
            }
        }
        return null;
    }

    /// <summary>
    /// The package, project and unresolved-project references a C# project declares — resolved
    /// against the directory `<paramref name="project" />` lives in.
    /// </summary>
    public static (IReadOnlyList<string> Packages, IReadOnlyList<string> Projects, IReadOnlyList<string> Unresolved) References(
        string project, string content)
    {
        // Package names are returned as written, while project includes are resolved against the
        // project's own directory. Conditions are not considered here, and an XmlException from
        // Parse reaches the caller.
        var dir = Parent(project);
        var packages = new List<string>();
        var projects = new List<string>();
        var unresolved = new List<string>();
        foreach (var element in Parse(content).Descendants())
        {
            if (element.Name.LocalName == "PackageReference")
            {
                packages.AddRange(Items(element));
            }
            else if (element.Name.LocalName == "ProjectReference")
            {
                foreach (var include in Items(element))
                {
                    if (Resolve(dir, include) is { } path)
                    {
                        projects.Add(path);
                    }
                    else
                    {
                        unresolved.Add(include);
                    }
                }
            }
        }
        // Packages and resolved projects are deduplicated ignoring case; unresolved includes keep
        // their order and any repeats.
        return (
            packages.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            projects.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            unresolved);
    }

    /// <summary>The root target, plus everything its references and imports pull into the
    /// build.</summary>
    private sealed class Walk(IBuildTreeView tree)
    {
        public List<string> Roots { get; } = [];

        public List<string> InputDirs { get; } = [];

        public List<CodedText> Gaps { get; } = [];

        public void Target(string target)
        {
            if (!BuildStepGraph.IsGraphFile(target))
            {
                // A directory target must hold exactly one project file. Zero or several produce a
                // gap and an empty walk.
                var projects = tree.FilesIn(target).Where(BuildStepGraph.IsProject).ToList();
                if (projects.Count != 1)
                {
                    Gaps.Add(Gap("build.step.gap.target.projects", ConductorMessages.Text("build.graph.gap.target.projects", ("count", projects.Count)), ("count", projects.Count)));
                    return;
                }
                target = projects[0];
            }
            var content = tree.Read(target);
            if (content is null)
            {
                Gaps.Add(Gap("build.step.gap.target.missing", ConductorMessages.Text("build.graph.gap.target.missing")));
                return;
            }
            // The root and its directory are recorded only after the read succeeds, so a missing
            // target adds just the gap.
            Roots.Add(target);
            InputDirs.Add(BuildStepGraph.Parent(target));
            var queue = new Queue<string>(BuildStepGraph.IsSolution(target) ? SolutionProjects(target, content) : [target]);
            // Case-insensitive visited set: diamond references and reference cycles read each
            // project only once.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (queue.Count > 0)
            {
                var project = queue.Dequeue();
                if (!visited.Add(project))
                {
                    continue;
                }
                foreach (var reference in Project(project))
                {
                    queue.Enqueue(reference);
                }
            }
        }

        private IEnumerable<string> SolutionProjects(string solution, string content)
        {
            var dir = BuildStepGraph.Parent(solution);
            IEnumerable<string> includes;
            try
            {
                // .slnx is XML whose Project elements carry a Path attribute, while .sln text is
                // matched line by line with the regex. Only the XML branch can throw XmlException.
                includes = solution.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase)
                    ? Parse(content).Descendants().Where(e => e.Name.LocalName == "Project").Select(e => (string?)e.Attribute("Path")).OfType<string>().ToList()
                    : SolutionProject.Matches(content).Select(m => m.Groups["path"].Value).ToList();
            }
            catch (XmlException exception)
            {
                Gaps.Add(Gap("build.step.gap.solution.unparsed", ConductorMessages.Text("build.graph.gap.solution.unparsed", ("solution", solution), ("error", exception.Message)), ("solution", solution), ("error", exception.Message)));
                return [];
            }
            var projects = new List<string>();
            // IsProject drops .sln entries that are not project files, such as solution folders
            // whose path is just their name.
            foreach (var include in includes.Where(BuildStepGraph.IsProject))
            {
                if (BuildStepGraph.Resolve(dir, include) is { } path)
                {
                    projects.Add(path);
                }
                else
                {
                    Gaps.Add(Gap("build.step.gap.solution.project.unresolved", ConductorMessages.Text("build.graph.gap.solution.project.unresolved", ("solution", solution), ("path", include)), ("solution", solution), ("path", include)));
                }
            }
            return projects;
        }

        private IEnumerable<string> Project(string project)
        {
            var content = tree.Read(project);
            if (content is null)
            {
                Gaps.Add(Gap("build.step.gap.project.missing", ConductorMessages.Text("build.graph.gap.project.missing", ("project", project)), ("project", project)));
                return [];
            }
            XDocument document;
            try
            {
                document = Parse(content);
            }
            catch (XmlException exception)
            {
                Gaps.Add(Gap("build.step.gap.project.unparsed", ConductorMessages.Text("build.graph.gap.project.unparsed", ("project", project), ("error", exception.Message)), ("project", project), ("error", exception.Message)));
                return [];
            }
            // A project at the repo root yields "" here; Claim later drops that entry from Roots.
            var containing = BuildStepGraph.Parent(project);
            Roots.Add(project);
            Roots.Add(containing);
            InputDirs.Add(containing);
            var references = new List<string>();
            foreach (var element in document.Descendants())
            {
                switch (element.Name.LocalName)
                {
                    case "ProjectReference":
                        foreach (var include in BuildStepGraph.Items(element))
                        {
                            // A reference that cannot be resolved inside the repo is a gap.
                            if (BuildStepGraph.Resolve(containing, include) is not { } path)
                            {
                                Gaps.Add(Gap("build.step.gap.reference.unresolved", ConductorMessages.Text("build.graph.gap.reference.unresolved", ("project", project), ("include", include)), ("project", project), ("include", include)));
                            }
                            else
                            {
                                // A conditional reference is still followed, so the claim may
                                // include more than one configuration builds, and a gap notes the
                                // condition.
                                if (BuildStepGraph.IsConditional(element))
                                {
                                    Gaps.Add(Gap("build.step.gap.reference.conditional", ConductorMessages.Text("build.graph.gap.reference.conditional", ("project", project), ("include", include)), ("project", project), ("include", include)));
                                }
                                references.Add(path);
                            }
                        }
                        break;
                    // SDK imports come from outside the repo, so only plain Project imports are
                    // considered. When the guard fails, the element falls through to default.
                    case "Import" when element.Attribute("Sdk") is null && element.Attribute("Project") is { } importProject:
                    {
                        var path = BuildStepGraph.Resolve(containing, importProject.Value);
                        if (path is not null)
                        {
                            // The imported file is claimed but not parsed, so imports and items
                            // inside it are not followed.
                            Roots.Add(path);
                        }
                        else
                        {
                            Gaps.Add(Gap("build.step.gap.import.unresolved", ConductorMessages.Text("build.graph.gap.import.unresolved", ("project", project), ("imported", importProject.Value)), ("project", project), ("imported", importProject.Value)));
                        }
                        break;
                    }
                    default:
                        // Every other project item is a build input by construction — unless
                        // a `..` segment or an expanded path slips outside this project's
                        // directory, in which case its outside prefix is claimed too.
                        if (element.Parent?.Name.LocalName == "ItemGroup")
                        {
                            foreach (var include in BuildStepGraph.Items(element))
                            {
                                // Items that stay inside the project directory add nothing, since
                                // the directory is already a root. Package names and other plain
                                // includes return null here.
                                if (BuildStepGraph.OutsidePrefix(containing, include) is { } inputPrefix)
                                {
                                    if (inputPrefix.Length == 0)
                                    {
                                        // An empty prefix would claim the whole repo, so it is
                                        // reported as a gap instead of becoming a root.
                                        Gaps.Add(Gap("build.step.gap.item.repo.root", ConductorMessages.Text("build.graph.gap.item.repo.root", ("project", project), ("include", include)), ("project", project), ("include", include)));
                                    }
                                    else
                                    {
                                        Roots.Add(inputPrefix);
                                    }
                                }
                            }
                        }
                        break;
                }
            }
            // Only resolved project references go back to Target's queue; imports and items are
            // recorded as roots directly.
            return references;
        }
    }
}
