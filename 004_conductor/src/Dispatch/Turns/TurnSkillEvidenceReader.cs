/*
 * Gathers two kinds of skill evidence for a turn: the skill names recorded in a loaded
 * transcript's digest, and the SKILL.md files on disk under the worktree's .claude/skills folder,
 * each with its SHA-256 hash. Listing checks in order the transcript read status, the digest,
 * whether the listing was produced, then the names, and stops at the first gap. Render reports
 * read failures as an "olculmedi" result with a note rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record TurnSkillListing(string Status, IReadOnlyList<string>? Names, string? Note = null);

public sealed record TurnSkillRender(string Status, IReadOnlyList<TurnRenderedSkill>? Files, string? Note = null);

public sealed record TurnRenderedSkill(string Name, string Sha256);

public static class TurnSkillEvidenceReader
{
    const string SkillFile = "SKILL.md";

    internal static TurnSkillListing Listing(TurnTranscriptLoad load)
    {
        // A transcript that was not read, or was read without a digest, gives "olculmedi"; the
        // note adds the failure after ": " only when one exists.
        if (load.Reading.Status != "read" || load.Digest is null)
        {
            return new TurnSkillListing("olculmedi", null, PriroTec.Conductor.Messages.ConductorMessages.Text(
                "turn.skill.evidence#transcript.unread",
                ("status", load.Reading.Status),
                ("failure", load.Reading.Failure is null ? "" : ": " + load.Reading.Failure)));
        }

        // A non-null value here is already the explanation for the missing listing, so it becomes
        // the note unchanged.
        var unproduced = load.Digest.Unproduced("skill-listing");
        if (unproduced is not null)
        {
            return new TurnSkillListing("olculmedi", null, unproduced);
        }

        var names = load.Digest.SkillNames;
        // Only a null list counts as missing; an empty list is still "olculdu".
        return names is null
            ? new TurnSkillListing("olculmedi", null, PriroTec.Conductor.Messages.ConductorMessages.Text("turn.skill.evidence#listing.missing"))
            : new TurnSkillListing("olculdu", names);
    }

    public static TurnSkillRender Render(string worktreePath)
    {
        // Separators are swapped so the relative path matches the host platform.
        var directory = Path.Combine(worktreePath, ".claude/skills".Replace('/', Path.DirectorySeparatorChar));
        try
        {
            if (!Directory.Exists(directory))
            {
                // absence inside a readable root is a measurement, not a gap
                return new TurnSkillRender("olculdu", Array.Empty<TurnRenderedSkill>());
            }

            var files = new List<TurnRenderedSkill>();
            // Ordinal sorting makes the file order independent of how the file system enumerates
            // folders.
            foreach (var folder in Directory.GetDirectories(directory).Order(StringComparer.Ordinal))
            {
                var file = Path.Combine(folder, SkillFile);
                // Subfolders without a SKILL.md are skipped, not reported.
                if (File.Exists(file))
                {
                    files.Add(new TurnRenderedSkill(Path.GetFileName(folder), Hash(file)));
                }
            }

            return new TurnSkillRender("olculdu", files);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new TurnSkillRender("olculmedi", null, PriroTec.Conductor.Messages.ConductorMessages.Text(
                "turn.skill.evidence#render.unread",
                ("dir", directory),
                ("error", exception.Message)));
        }
    }

    static string Hash(string path)
    {
        // shared read while the agent may hold the file open; Windows otherwise refuses
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
    }
}
