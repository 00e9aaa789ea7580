using System.Collections.Concurrent;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>The build step's current tree, read from the filesystem.</summary>
/// <remarks>
/// <para>
/// Loading is asynchronous because listing the repo's files and grepping its imports needs git.
/// <see cref="Read"/> and <see cref="FilesIn"/> resolve against the root and are synchronous.
/// </para>
/// </remarks>
public sealed class DiskBuildTreeView : IBuildTreeView
{
    private readonly string root;
    private readonly IReadOnlyList<string>? files;
    private readonly string? filesAbsence;
    private readonly IReadOnlyDictionary<string, IReadOnlyList<(int Line, string Specifier)>>? imports;
    private readonly string? importsAbsence;

    public DiskBuildTreeView(
        string root,
        IReadOnlyList<string>? files = null,
        string? filesAbsence = null,
        IReadOnlyDictionary<string, IReadOnlyList<(int Line, string Specifier)>>? imports = null,
        string? importsAbsence = null)
    {
        this.root = root;
        this.files = files;
        this.filesAbsence = filesAbsence;
        this.imports = imports;
        this.importsAbsence = importsAbsence;
    }

    public string Label => root;

    /// <summary>The repo's files, or <c>null</c> with <see cref="FilesAbsence"/> when <c>git ls-files</c> cannot run.</summary>
    public IReadOnlyList<string>? Files => files;

    /// <summary>Why <see cref="Files"/> is absent.</summary>
    public string? FilesAbsence => filesAbsence;

    /// <summary>
    /// Reads the repo's file list and its imports in one batched process call each.
    /// An unreadable list degrades to <see cref="FilesAbsence"/> with <see cref="Files"/> <c>null</c>, and an
    /// unreadable import grep makes <see cref="ImportSources"/> throw, rather than failing the load.
    /// </summary>
    public static async Task<DiskBuildTreeView> LoadAsync(IProcessRunner runner, string root, CancellationToken ct)
    {
        var (imports, importsAbsence) = await SourceImports.GrepAsync(runner, root, null, ct);
        try
        {
            var unread = await runner.RunAsync(
                "git",
                ["ls-files", "-z", "--cached", "--others", "--exclude-standard"],
                root,
                cancellationToken: ct);
            return unread.Success
                ? new DiskBuildTreeView(
                    root,
                    files: unread.Stdout.Split('\0', StringSplitOptions.RemoveEmptyEntries)
                        .Select(RepoPaths.Relative)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    imports: imports,
                    importsAbsence: importsAbsence)
                : new DiskBuildTreeView(
                    root,
                    filesAbsence: ConductorMessages.Text("build.graph.files.unread#exit", ("exit", unread.ExitCode), ("stderr", unread.Stderr.Trim())),
                    imports: imports,
                    importsAbsence: importsAbsence);
        }
        catch (Exception exception) when (ExpectedFailures.IsExpected(exception))
        {
            // A filesystem fallback would resurrect deleted, staged, and ignored-but-committed paths and its
            // absence could not degrade each claim to suppressible: an edit to an unrelated module's path
            // would re-run the self-caused suppression in a module it never touched.
            return new DiskBuildTreeView(
                root,
                filesAbsence: ConductorMessages.Text("build.graph.files.unread#exception", ("type", exception.GetType().Name), ("error", exception.Message)),
                imports: imports,
                importsAbsence: importsAbsence);
        }
    }

    public IReadOnlyList<string> ImportSources(string dir)
    {
        if (importsAbsence is not null)
        {
            throw new IOException(importsAbsence);
        }
        if (imports is not null)
        {
            return SourceImports.Candidates(imports, dir);
        }

        // No import index, so walk the directory for its sources.
        var relative = RepoPaths.Relative(dir);
        var path = Path.Combine(root, relative);
        if (File.Exists(path))
        {
            return SourceImports.IsSource(relative) ? [relative] : [];
        }

        var sources = new List<string>();
        var pending = new Stack<string>([relative]);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            var directory = Path.Combine(root, current);
            if (!Directory.Exists(directory))
            {
                continue;
            }
            sources.AddRange(Directory.GetFiles(directory)
                .Select(f => BuildStepGraph.Join(current, Path.GetFileName(f)))
                .Where(SourceImports.IsSource));
            foreach (var child in Directory.GetDirectories(directory).Select(Path.GetFileName).OfType<string>())
            {
                if (child.Equals("node_modules", StringComparison.OrdinalIgnoreCase)
                    || child.Equals(".git", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                pending.Push(BuildStepGraph.Join(current, child));
            }
        }

        return sources;
    }

    public string? Read(string path)
    {
        var full = Path.Combine(root, path);
        return File.Exists(full) ? File.ReadAllText(full) : null;
    }

    public IReadOnlyList<string> FilesIn(string dir)
    {
        var full = Path.Combine(root, dir);
        return !Directory.Exists(full)
            ? new List<string>()
            : Directory.GetFiles(full).Select(f => BuildStepGraph.Join(dir, Path.GetFileName(f))).ToList();
    }
}
