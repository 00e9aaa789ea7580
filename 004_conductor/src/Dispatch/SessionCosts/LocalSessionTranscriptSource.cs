/*
 * Lists JSONL session transcripts found on the local disk under a projects root, and opens them
 * for reading. Each project folder is scanned for top-level transcripts, tagged "main" with the
 * file name as session id. Files in a "subagents" folder one level deeper are tagged "subagent"
 * with that folder's parent name as session id. The work is synchronous and wrapped in completed
 * tasks; the cancellation tokens are not consulted.
 */
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.SessionCosts;

public sealed class LocalSessionTranscriptSource : ISessionTranscriptSource
{
    public const string SourceName = "local";

    private readonly Func<string> projectsRoot;

    /// <summary>
    /// The root provider runs on every listing, so the directory is resolved per scan rather than
    /// fixed at construction.
    /// </summary>
    public LocalSessionTranscriptSource(Func<string>? root = null) =>
        projectsRoot = root ?? (() => ClaudeConfigDirectory.ForCurrentUser().Local(".claude/projects"));

    public string Name => SourceName;

    public Task<SessionTranscriptListing> ListAsync(CancellationToken ct) =>
        Task.FromResult(List());

    /// <summary>
    /// ReadWrite and Delete sharing let a transcript be read while another process still appends to
    /// it or removes it.
    /// </summary>
    public Task<Stream> OpenAsync(string path, CancellationToken ct) =>
        Task.FromResult<Stream>(new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete));

    private SessionTranscriptListing List()
    {
        string root = projectsRoot();
        List<SessionTranscriptFile> files = [];

        // A missing root gives a distinct NoRoot result instead of an empty Scanned listing.
        if (!Directory.Exists(root))
            return SessionTranscriptListing.NoRoot();

        foreach (string folder in Directory.EnumerateDirectories(root))
        {
            foreach (string main in Directory.EnumerateFiles(folder, "*.jsonl"))
            {
                Add(files, main, Path.GetFileNameWithoutExtension(main), "main");
            }

            foreach (string scopedFolder in Directory.EnumerateDirectories(folder))
            {
                string subagents = Path.Combine(scopedFolder, "subagents");
                if (!Directory.Exists(subagents))
                    continue;

                // For example, root/proj/abc/subagents/x.jsonl is recorded with session id "abc".
                string parentSessionId = Path.GetFileName(scopedFolder);
                foreach (string subagent in Directory.EnumerateFiles(subagents, "*.jsonl"))
                    Add(files, subagent, parentSessionId, "subagent");
            }
        }

        return SessionTranscriptListing.Scanned(files);
    }

    private static void Add(
        List<SessionTranscriptFile> files,
        string path,
        string sessionId,
        string kind)
    {
        FileInfo info = new(path);
        // This skips files that vanished between enumeration and this check.
        if (!info.Exists)
            return;

        files.Add(new SessionTranscriptFile(
            path,
            sessionId,
            kind,
            info.Length,
            info.LastWriteTimeUtc));
    }
}
