using System.Collections.Concurrent;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// The read surface of the build step: a commit, never the work tree. Reading the tree would let the
/// step's own edits satisfy its reads, so a file it shells to write but no manifest names would build and
/// validate instead of failing inside the step.
/// </summary>
public sealed class CommitBuildTreeView : IBuildTreeView
{
    private readonly IReadOnlyDictionary<string, string> contents;
    private readonly ILookup<string, string> filesByDir;
    private readonly IReadOnlyDictionary<string, IReadOnlyList<(int Line, string Specifier)>>? imports;
    private readonly string? importsAbsence;

    private CommitBuildTreeView(
        string label,
        IReadOnlyDictionary<string, string> contents,
        ILookup<string, string> filesByDir,
        IReadOnlyDictionary<string, IReadOnlyList<(int Line, string Specifier)>>? imports,
        string? importsAbsence)
    {
        Label = label;
        this.contents = contents;
        this.filesByDir = filesByDir;
        this.imports = imports;
        this.importsAbsence = importsAbsence;
    }

    public string Label { get; }

    public string? Read(string path) =>
        contents.TryGetValue(RepoPaths.Relative(path), out var content) ? content : null;

    public IReadOnlyList<string> FilesIn(string dir) =>
        filesByDir[RepoPaths.Relative(dir)].ToList();

    public IReadOnlyList<string>? Files => filesByDir.SelectMany(group => group).ToList();

    public string? FilesAbsence => null;

    public IReadOnlyList<string> ImportSources(string dir) =>
        importsAbsence is null ? SourceImports.Candidates(imports!, dir) : throw new IOException(importsAbsence);

    private const int ReadConcurrency = 8;

    /// <summary>
    /// Memo of blob content by oid, shared across loads: successive steps read mostly the same blobs, and
    /// <c>cat-file</c> is one process per blob. Past the cap the cache is flushed whole rather than evicted
    /// piecemeal; the bound keeps the cache's memory bounded across a long run.
    /// </summary>
    public sealed class BlobCache
    {
        public const int MaxEntries = 4096;

        private readonly ConcurrentDictionary<string, string> entries = new(StringComparer.Ordinal);

        public bool TryGet(string oid, out string? content) => entries.TryGetValue(oid, out content);

        public void Add(string oid, string content)
        {
            if (entries.Count >= MaxEntries)
            {
                entries.Clear();
            }
            entries[oid] = content;
        }
    }

    /// <summary>Reads the blob contents of the step view's commit, one <c>cat-file</c> process per uncached blob.</summary>
    /// <remarks>
    /// Reads graph files, the source files an import escapes to, and whatever <paramref name="alsoRead"/> accepts.
    /// Every other file is listed in <see cref="Files"/> but reads as <c>null</c>.
    /// One batched <c>git grep</c> enumerates the import candidates.
    /// </remarks>
    public static async Task<IBuildTreeView> LoadAsync(
        IProcessRunner runner,
        string repoPath,
        string commit,
        BlobCache cache,
        CancellationToken ct,
        Func<string, bool>? alsoRead = null)
    {
        var label = $"{commit}^{{tree}}";
        try
        {
            var list = await runner.RunAsync(
                "git",
                ["ls-tree", "-r", "-z", "--full-tree", commit],
                repoPath,
                cancellationToken: ct);
            if (!list.Success)
            {
                return new UnreadableBuildTreeView(
                    label,
                    ConductorMessages.Text(
                        "build.graph.tree.unread",
                        ("commit", commit),
                        ("exit", list.ExitCode),
                        ("stderr", list.Stderr.Trim())));
            }

            var oids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var record in list.Stdout.Split('\0', StringSplitOptions.RemoveEmptyEntries))
            {
                var tab = record.IndexOf('\t');
                var meta = tab > 0 ? record[..tab].Split(' ') : [];
                if (meta is not [_, "blob", var oid])
                {
                    continue; // Submodule gitlinks are commits, not blobs.
                }
                var path = RepoPaths.Relative(record[(tab + 1)..]);
                oids[path] = oid;
            }

            var (imports, importsAbsence) = await SourceImports.GrepAsync(runner, repoPath, commit, ct);

            // Which source files an import walk will open, decided before reading: every other file's bytes
            // are unread by design.
            var importReads = imports is null
                ? []
                : SourceImports.Escaping(imports, oids.Keys);
            var contents = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var gate = new SemaphoreSlim(ReadConcurrency);
            try
            {
                var failures = new ConcurrentBag<string>();
                await Task.WhenAll(oids
                    .Where(b => BuildStepGraph.IsGraphFile(b.Key) || importReads.Contains(b.Key) || (alsoRead?.Invoke(b.Key) ?? false))
                    .Select(async b =>
                    {
                        if (cache.TryGet(b.Value, out var cached))
                        {
                            contents[b.Key] = cached!;
                            return;
                        }
                        await gate.WaitAsync(ct);
                        try
                        {
                            var blob = await runner.RunAsync("git", ["cat-file", "blob", b.Value], repoPath, cancellationToken: ct);
                            if (!blob.Success)
                            {
                                failures.Add($"{b.Key} (exit {blob.ExitCode})");
                                return;
                            }
                            cache.Add(b.Value, blob.Stdout);
                            contents[b.Key] = blob.Stdout;
                        }
                        finally
                        {
                            gate.Release();
                        }
                    }));

                // A partial view would read as the truth: the unreadable path would read as absent, and the
                // caller could not tell a mirage from absence.
                return failures.IsEmpty
                    ? new CommitBuildTreeView(label, contents, oids.Keys.ToLookup(BuildStepGraph.Parent, StringComparer.OrdinalIgnoreCase), imports, importsAbsence)
                    : new UnreadableBuildTreeView(
                        label,
                        ConductorMessages.Text("build.graph.blob.unread", ("failures", string.Join(", ", failures.Order()))));
            }
            finally
            {
                gate.Dispose();
            }
        }
        catch (Exception exception) when (ExpectedFailures.IsExpected(exception))
        {
            return new UnreadableBuildTreeView(
                label,
                ConductorMessages.Text(
                    "build.graph.commit.unread",
                    ("type", exception.GetType().Name),
                    ("error", exception.Message)));
        }
    }
}
