/*
 * Copies an evidence directory tree into a target root without overwriting anything, records what
 * it created so a failed copy can be rolled back, and later maps absolute source paths to their
 * copies. Run builds the instance, calls CopyTree and calls Undo if copying throws. Resolve relies
 * on the conflict sets that CopyTree fills in, so its answers only reflect a completed Run.
 */
using System.Text.RegularExpressions;

namespace PriroTec.Conductor.Probes;

internal sealed class EvidenceTreeCopy
{
    private const string RunDirPrefix = "run-";
    /// <summary>
    /// Names built from the prefix plus each live run id (id 42 gives run-42), matched against the
    /// second segment of a relative path.
    /// </summary>
    private readonly HashSet<string> liveRunDirs;
    /// <summary>
    /// Target files written by this instance in creation order; Undo deletes exactly these.
    /// </summary>
    private readonly List<string> createdFiles = [];
    /// <summary>
    /// Target directories created, parents before children because CopyTree visits shorter paths
    /// first; Undo walks this list backwards.
    /// </summary>
    private readonly List<string> createdDirectories = [];
    /// <summary>
    /// Relative paths whose target already existed with different bytes; the target is left
    /// untouched.
    /// </summary>
    private readonly HashSet<string> conflicts = new(PathComparer);
    /// <summary>
    /// Relative paths of files not copied because they sit inside a live run directory.
    /// </summary>
    private readonly HashSet<string> parentConflicts = new(PathComparer);

    /// <summary>
    /// Matches drive-letter roots such as C:\ or C:/ and UNC starts, so Resolve treats
    /// Windows-style absolute paths as paths even on a non-Windows host.
    /// </summary>
    private static readonly Regex WindowsRooted = new(
        @"^([A-Za-z]:[\\/]|\\\\)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Case-insensitive on Windows and case-sensitive elsewhere, so the path sets and orderings
    /// follow host casing.
    /// </summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private EvidenceTreeCopy(string sourceRoot, string targetRoot, IEnumerable<string> liveRunIds)
    {
        SourceRoot = Path.GetFullPath(sourceRoot);
        TargetRoot = Path.GetFullPath(targetRoot);
        liveRunDirs = new HashSet<string>(liveRunIds.Select(id => RunDirPrefix + id), PathComparer);
    }

    public string SourceRoot { get; }
    public string TargetRoot { get; }
    public int Copied => createdFiles.Count;
    public int Present { get; private set; }

    public IReadOnlyList<string> Conflicts
    {
        get
        {
            return [.. conflicts.Order(PathComparer)];
        }
    }

    public IReadOnlyList<string> ParentConflicts
    {
        get
        {
            return [.. parentConflicts.Order(PathComparer)];
        }
    }

    /// <summary>
    /// Drops one trailing separator from each side first, so /a/b/ and /a/b compare equal.
    /// </summary>
    public static bool SamePath(string a, string b)
    {
        return string.Equals(Path.TrimEndingDirectorySeparator(a),
            Path.TrimEndingDirectorySeparator(b), PathComparison);
    }

    public static EvidenceTreeCopy Run(string sourceRoot, string targetRoot, IEnumerable<string> liveRunIds)
    {
        var copy = new EvidenceTreeCopy(sourceRoot, targetRoot, liveRunIds);
        // A missing source or a target equal to the source leaves nothing to copy, so the instance
        // comes back with zero counts and empty sets.
        if (!Directory.Exists(copy.SourceRoot) || SamePath(copy.SourceRoot, copy.TargetRoot))
        {
            return copy;
        }

        // The flag lets finally roll back on any exception without catching it, so the exception
        // still propagates after Undo.
        var succeeded = false;
        try
        {
            copy.CopyTree();
            succeeded = true;
            return copy;
        }
        finally
        {
            if (!succeeded)
            {
                copy.Undo();
            }
        }
    }

    private void CopyTree()
    {
        // Üst dizinler önce; yeni üst altında sahte anlaşmazlık çıkmasın
        var directories = Directory.EnumerateDirectories(SourceRoot, "*", SearchOption.AllDirectories)
            .Select(d => Path.GetRelativePath(SourceRoot, d))
            .Prepend(".")
            .OrderBy(d => d.Length);
        foreach (var directory in directories)
        {
            var targetDirectory = TargetOf(directory);
            // Existing target directories are not recorded, so Undo never removes a directory it
            // did not create; directories inside live run directories are not created at all.
            if (Directory.Exists(targetDirectory) || InLiveRunDir(directory))
            {
                continue;
            }

            Directory.CreateDirectory(targetDirectory);
            createdDirectories.Add(targetDirectory);
        }

        foreach (var file in Directory.EnumerateFiles(SourceRoot, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(SourceRoot, file);
            var targetFile = TargetOf(relative);
            if (File.Exists(targetFile))
            {
                if (SameContent(file, targetFile))
                {
                    Present++;
                }
                else
                {
                    conflicts.Add(relative);
                }

                continue;
            }

            // Checked after the existence test, so a file already present under a live run
            // directory still counts as present or as a conflict.
            if (InLiveRunDir(relative))
            {
                parentConflicts.Add(relative);
                continue;
            }

            using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // CreateNew throws rather than overwrite if the target appeared after the existence
            // check.
            using var output = new FileStream(targetFile, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // Recorded before copying, so a copy that fails midway still leaves its partial file
            // listed for Undo.
            createdFiles.Add(targetFile);
            input.CopyTo(output);
        }
    }

    /// <summary>
    /// Accepts only absolute paths inside SourceRoot and returns either the target path or a reason
    /// code: outside-root, conflict, parent-conflict or missing. Unrooted input gives NotAPath.
    /// </summary>
    public EvidenceResolution Resolve(string value)
    {
        var candidate = value.Trim();
        if (!Path.IsPathFullyQualified(candidate)
         && !WindowsRooted.IsMatch(candidate)) // Unix host'ta UNC/drive yolu göreli sayılırdı
        {
            return EvidenceResolution.NotAPath;
        }

        string source;
        try
        {
            source = Path.GetFullPath(candidate);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return new EvidenceResolution(null, "outside-root");
        }

        var relative = Path.GetRelativePath(SourceRoot, source);
        if (Path.IsPathRooted(relative) || relative == ".."
         || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
         || relative.StartsWith("../", StringComparison.Ordinal))
        {
            // GetRelativePath sistem ayırıcısıyla ayırır; Windows'ta yol içindeki '/' da ayırıcıdır
            return new EvidenceResolution(null, "outside-root");
        }

        var target = TargetOf(relative);
        if (File.Exists(source))
        {
            if (conflicts.Contains(relative))
            {
                return new EvidenceResolution(null, "conflict");
            }

            if (parentConflicts.Contains(relative))
            {
                return new EvidenceResolution(null, "parent-conflict");
            }

            return File.Exists(target) ? new EvidenceResolution(target, null) : new EvidenceResolution(null, "missing");
        }

        if (Directory.Exists(source))
        {
            // A directory resolves only if no recorded file lies beneath it; resolving a with a
            // conflict on a/b.txt returns conflict.
            if (conflicts.Any(conflict => IsUnder(conflict, relative)))
            {
                return new EvidenceResolution(null, "conflict");
            }
            if (parentConflicts.Any(conflict => IsUnder(conflict, relative)))
            {
                return new EvidenceResolution(null, "parent-conflict");
            }

            return Directory.Exists(target) ? new EvidenceResolution(target, null) : new EvidenceResolution(null, "missing");
        }

        return new EvidenceResolution(null, "missing");
    }

    /// <summary>
    /// A second call does nothing, because both lists are cleared.
    /// </summary>
    public void Undo()
    {
        foreach (var file in createdFiles)
        {
            File.Delete(file);
        }

        createdFiles.Clear();
        for (var i = createdDirectories.Count - 1; i >= 0; i--)
        {
            var directory = createdDirectories[i];
            // Non-empty directories are kept because they hold entries this instance did not
            // create; the reverse walk empties children before their parents are checked.
            if (!Directory.Exists(directory) || Directory.EnumerateFileSystemEntries(directory).Any())
            {
                continue;
            }

            Directory.Delete(directory);
        }

        createdDirectories.Clear();
    }

    private bool InLiveRunDir(string relative)
    {
        // At most three parts, so only the second segment counts: x/run-42/a.txt with live id 42
        // gives x, run-42, a.txt and returns true, while run-42/a.txt does not match.
        var parts = relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], 3);
        return parts.Length >= 2 && liveRunDirs.Contains(parts[1]);
    }

    private string TargetOf(string relative)
    {
        return relative == "." ? TargetRoot : Path.GetFullPath(Path.Combine(TargetRoot, relative));
    }

    /// <summary>
    /// Directory . contains everything; otherwise a separator is appended, so a matches a/b.txt but
    /// not ab.txt.
    /// </summary>
    private static bool IsUnder(string relativeFile, string relativeDirectory)
    {
        return relativeDirectory == "."
               || relativeFile.StartsWith(
                   $"{Path.TrimEndingDirectorySeparator(relativeDirectory)}{Path.DirectorySeparatorChar}",
                   PathComparison);
    }

    private static bool SameContent(string a, string b)
    {
        using var left = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var right = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (left.Length != right.Length)
        {
            return false;
        }

        var leftBuffer = new byte[81920];
        var rightBuffer = new byte[81920];
        int count;
        do
        {
            // Reads a full block unless the file ends; a 100000-byte file gives 81920, then 18080,
            // and the short block ends the loop. Equal lengths let ReadExactly take the same count
            // from the other file.
            count = left.ReadAtLeast(leftBuffer, leftBuffer.Length, false);
            right.ReadExactly(rightBuffer, 0, count);
            if (!leftBuffer.AsSpan(0, count).SequenceEqual(rightBuffer.AsSpan(0, count)))
            {
                return false;
            }
        }
        while (count >= leftBuffer.Length);
        return true;
    }
}
