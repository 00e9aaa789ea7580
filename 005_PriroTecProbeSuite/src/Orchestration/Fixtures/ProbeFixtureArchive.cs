/*
 * Archives chosen paths of one git revision as tar.gz bytes, and reads such bytes back into the
 * names of their regular-file entries.
 */
using System.Formats.Tar;
using System.IO.Compression;

namespace PriroTec.ProbeSuite.Orchestration.Fixtures;

/// <summary>Revizyondan tar.gz arsiv (<c>git archive</c>) ve arsivdeki duz dosya adlari.</summary>
public static class ProbeFixtureArchive
{
    /// <summary>
    /// A non-zero git exit reaches the caller as ProbeFixturePackException from
    /// ProbeFixtureGit.Bytes.
    /// </summary>
    public static byte[] Create(string repoRoot, string revision, IReadOnlyList<string> pathspecs) =>
        ProbeFixtureGit.Bytes(repoRoot, ["archive", "--format=tar.gz", revision, "--", .. pathspecs]);

    public static IReadOnlyList<string> FileEntries(byte[] tarGz)
    {
        using var gzip = new GZipStream(new MemoryStream(tarGz), CompressionMode.Decompress);
        using var reader = new TarReader(gzip);
        var names = new List<string>();
        // Directories, links and other entry types are skipped, and names are kept in archive
        // order.
        while (reader.GetNextEntry() is { } entry)
            if (entry.EntryType is TarEntryType.RegularFile or TarEntryType.V7RegularFile) names.Add(entry.Name);
        return names;
    }
}
