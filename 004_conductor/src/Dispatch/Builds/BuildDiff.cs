using System.Text;
using System.Text.RegularExpressions;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Messages;
namespace PriroTec.Conductor.Dispatch.Builds;
/// <summary>A build's change, read off the upstream end of <c>conductor/&lt;id&gt;/build</c> (DD-236). It is the shared representation the review kinds (Doc7 §9) read, with no storage opinion of its own. Callers pass <c>git -C &lt;embargo&gt; diff --no-renames -U0 &lt;base-sha&gt;..conductor/&lt;id&gt;/build</c>; <c>-U0</c> drops every hunk's context so only <c>-</c>/<c>+</c> lines remain, and <c>--no-renames</c> keeps a rename's removal out of another file's hunk, so each line's file, change and line number are recoverable with no guessing (DD-238). No word diff, binary patching or submodule handling lives here. Side names are repo-relative through <see cref="PriroTec.Conductor.Dispatch.Paths.RepoPaths" />.</summary>
public sealed record BuildDiff(
	/// <summary>Every file changed, in the diff's own order (DD-238).</summary>
	IReadOnlyList<BuildDiffFile> Files,
	/// <summary>Every part of the output this model does not represent, as a readable report line.</summary>
	IReadOnlyList<string> Unparsed)
{
	static readonly Regex HunkHeader = new Regex(
		@"^@@ -(\d+)(?:,(\d+))? \+(\d+)(?:,(\d+))? @@",
		RegexOptions.CultureInvariant);
	static readonly string[] IgnoredHeaders =
	[
		"index ", "old mode ", "new mode ", "similarity index ", "dissimilarity index ",
		"copy from ", "copy to ", "rename from ", "rename to ",
	];
	/// <summary>The length a quoted unrecognised line is cut to: enough to say what was seen, never a wall that drowns the report.</summary>
	public const int MaxUnparsedLength = 200;
	const int BinaryProbe = 8000;
	/// <summary>No output at all — nothing changed.</summary>
	public static readonly BuildDiff Empty = new BuildDiff(Array.Empty<BuildDiffFile>(), Array.Empty<string>());
	/// <summary>Several diffs read as one (Doc7 §3 Limits.build_diff_paths): files and unparsed lines are concatenated in the order of the parts.</summary>
	public static BuildDiff Merge(IEnumerable<BuildDiff> parts)
	{
		var all = parts.ToList();
		return new BuildDiff(all.SelectMany(p => p.Files).ToList(), all.SelectMany(p => p.Unparsed).ToList());
	}
	/// <summary>An untracked path read through the same model as <c>-U0</c> git output: every line of <paramref name="content" /> becomes an added line, and content with a NUL byte in its first stretch is marked binary.</summary>
	public static BuildDiffFile Untracked(string path, byte[] content)
	{
		if (content.AsSpan(0, Math.Min(content.Length, BinaryProbe)).Contains((byte)0))  // the same NUL probe git runs over a path's first stretch of content
			return new BuildDiffFile(path, Array.Empty<BuildDiffHunk>(), Binary: true, Created: true, Deleted: false);
		var lines = SplitLines(Encoding.UTF8.GetString(content));
		if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);  // the split's trailing newline, which only terminates the last real row
		var added = lines.Select((text, i) => new BuildDiffLine(i + 1, text)).ToList();
		return new BuildDiffFile(path, added.Count == 0 ? Array.Empty<BuildDiffHunk>() : [new BuildDiffHunk(Array.Empty<BuildDiffLine>(), added)], false, true, false);
	}
	/// <summary>Reads one bounded diff payload produced by <c>git diff --no-renames -U0</c>.</summary>
	public static BuildDiff Parse(string diff)
	{
		if (string.IsNullOrEmpty(diff)) return Empty;
		var p = new Parser();
		foreach (var line in SplitLines(diff)) p.Line(line);
		return p.End();
	}
	static List<string> SplitLines(string text) => text.Split('\n').Select(
		l => l.EndsWith('\r') ? l[..^1] : l).ToList();
	static string Quote(string line) => line.Length <= MaxUnparsedLength
		? line : line[..MaxUnparsedLength] + "...";
	sealed class Parser
	{
		readonly List<BuildDiffFile> files = new();
		readonly List<string> unparsed = new();
		// The open file — one diff --git header to the next.
		bool open;
		string header = string.Empty, headerPath, oldPath, newPath;
		bool binary, created, deleted;
		List<BuildDiffHunk> hunks = new();
		// The open hunk: what its header promised, and the lines seen so far.
		bool inHunk;
		// True after a malformed hunk header, while the body lines that follow it are skipped (DD-237).
		bool skippingHunk;
		string hunkHeader = string.Empty;
		int oldLine, oldLeft, newLine, newLeft;
		List<BuildDiffLine> removed = new(), added = new();
		string Name => newPath ?? oldPath ?? headerPath ?? Quote(header);
		string IncompleteHunk()
		{
			return ConductorMessages.Text("build.diff.unparsed.hunk.incomplete", ("file", Name),
				("removed", oldLeft), ("added", newLeft), ("header", Quote(hunkHeader)));
		}
		public void Line(string line)
		{
			if (inHunk && HunkLine(line)) return;
			if (line.StartsWith("diff --git ", StringComparison.Ordinal))
			{
				CloseFile();
				open = true;
				header = line;
				headerPath = HeaderPath(line["diff --git ".Length..]);
			}
			else if (line.Length == 0 || line.StartsWith('\\'))
			{
				// Blank separators carry nothing; a "\ No newline" note only ever repeats what a hunk line already proved about the end of file.
			}
			else if (!open)
				unparsed.Add(ConductorMessages.Text(
					"build.diff.unparsed.before.header", ("line", Quote(line))));
			else if (line.StartsWith("@@", StringComparison.Ordinal))
				OpenHunk(line);
			else if (skippingHunk && line.Length > 0 && (line[0] == ' ' || line[0] == '+' || line[0] == '-')) { }  // A body line of the hunk whose header was already reported as unrecognised.
			else if (line.StartsWith("--- ", StringComparison.Ordinal) && hunks.Count == 0)
				oldPath = SidePath(line[4..], "a/", ref created);
			else if (line.StartsWith("+++ ", StringComparison.Ordinal) && hunks.Count == 0)
				newPath = SidePath(line[4..], "b/", ref deleted);
			else if (line.StartsWith("new file mode ", StringComparison.Ordinal)) created = true;
			else if (line.StartsWith("deleted file mode ", StringComparison.Ordinal)) deleted = true;
			else if (line.StartsWith("Binary files ", StringComparison.Ordinal)) binary = true;
			else if (!IgnoredHeaders.Any(h => line.StartsWith(h, StringComparison.Ordinal)))
				unparsed.Add(ConductorMessages.Text("build.diff.unparsed.unknown.line",
					("file", Name), ("line", Quote(line))));
		}
		public BuildDiff End()
		{
			CloseFile();
			return new BuildDiff(files, unparsed);
		}
		// Returns false when the line does not fit the open hunk, which is then reported and closed, so the caller still reads the line (DD-237).
		bool HunkLine(string line)
		{
			if (line.StartsWith('\\')) return true;
			if (line.StartsWith('+') && newLeft > 0)
			{
				added.Add(new BuildDiffLine(newLine++, line[1..]));
				newLeft--;
			}
			else if (line.StartsWith('-') && oldLeft > 0)
			{
				removed.Add(new BuildDiffLine(oldLine++, line[1..]));
				oldLeft--;
			}
			else if (line.StartsWith(' ') && oldLeft > 0 && newLeft > 0)
			{
				// A context line, not produced by -U0 for a non-empty file, but the same mapping anywhere.
				oldLine++;
				newLine++;
				oldLeft--;
				newLeft--;
			}
			else
			{
				// A line the hunk's remaining counts do not allow for: report the hunk as incomplete and close it (DD-237).
				unparsed.Add(IncompleteHunk());
				CloseHunk();
				return false;
			}
			if (oldLeft == 0 && newLeft == 0) CloseHunk();
			return true;
		}
		void OpenHunk(string header)
		{
			CloseHunk();
			var m = HunkHeader.Match(header);
			if (!m.Success || !TryCount(m.Groups[1], 0, out var oldStart) || !TryCount(m.Groups[2], 1, out var oldCount)
			    || !TryCount(m.Groups[3], 0, out var newStart) || !TryCount(m.Groups[4], 1, out var newCount))
			{
				// A malformed hunk contributes no line numbers, and neither do its body lines: skip it to the next header (DD-237).
				unparsed.Add(ConductorMessages.Text("build.diff.unparsed.hunk.header",
					("file", Name), ("line", Quote(header))));
				skippingHunk = true;
				return;
			}
			skippingHunk = false;
			(hunkHeader, oldLine, oldLeft, newLine, newLeft) = (header, oldStart, oldCount, newStart, newCount);
			inHunk = true;
			if (oldLeft == 0 && newLeft == 0) CloseHunk();
		}
		// Each count is independently optional in a unified hunk header; all other numeric spellings are malformed.
		static bool TryCount(Group group, int absent, out int value)
		{
			value = absent;
			return !group.Success || int.TryParse(group.Value, System.Globalization.NumberStyles.None,
				System.Globalization.CultureInfo.InvariantCulture, out value);
		}
		void CloseHunk()
		{
			if (inHunk && (removed.Count > 0 || added.Count > 0))
				hunks.Add(new BuildDiffHunk(removed, added));
			inHunk = false;
			(removed, added) = (new List<BuildDiffLine>(), new List<BuildDiffLine>());
		}
		void CloseFile()
		{
			if (inHunk && (oldLeft > 0 || newLeft > 0)) unparsed.Add(IncompleteHunk());
			CloseHunk();
			if (open)
			{
				var path = newPath ?? oldPath ?? headerPath;
				if (path is null)
					unparsed.Add(ConductorMessages.Text("build.diff.unparsed.path", ("header", Quote(header))));
				else
					files.Add(new BuildDiffFile(path, hunks, binary, created, deleted));
			}
			open = false;
			skippingHunk = false;
			(header, headerPath, oldPath, newPath) = (string.Empty, null, null, null);
			(binary, created, deleted) = (false, false, false);
			hunks = new List<BuildDiffHunk>();
		}
		// a/<path> / b/<path> off its own line, or null for /dev/null — the absent side of an added or deleted file. A path git quoted keeps the prefix inside the quotes.
		static string SidePath(string field, string prefix, ref bool absentSide)
		{
			var text = field.TrimEnd('\t');  // git's own separator before an embedded space, not part of either path.
			if (text == "/dev/null") { absentSide = true; return null; }
			return Strip(RepoPaths.UnquoteGit(text), prefix);
		}
		// The b-side path off a header line without a hunk to confirm either side — ambiguous when an unquoted path contains " " (git writes such a pair as two equal ones); then unrecorded, never a guess.
		static string HeaderPath(string rest)
		{
			if (rest.StartsWith('"'))
			{
				var end = QuotedEnd(rest);
				return end < 0 || end + 2 >= rest.Length ? null
					: Strip(RepoPaths.UnquoteGit(rest[(end + 2)..]), "b/");
			}
			if (rest.Length % 2 == 0) return null;
			var split = (rest.Length - 1) / 2;  // the two paths are equal but for the side prefixes
			var (a, b) = (rest[..split], rest[(split + 1)..]);
			return rest[split] != ' ' || !a.StartsWith("a/", StringComparison.Ordinal)
				|| !b.StartsWith("b/", StringComparison.Ordinal) || a[2..] != b[2..]
				? null : b[2..];
		}
		// Offset of the quote closing the escaped token that opens text, or -1. Unquoting is RepoPaths' job.
		static int QuotedEnd(string text)
		{
			for (int i = 1; i < text.Length; i++)
			{
				if (text[i] == '\\') { i++; continue; }
				if (text[i] == '"') return i;
			}
			return -1;
		}
		static string Strip(string path, string prefix)
		{
			if (path == null || !path.StartsWith(prefix, StringComparison.Ordinal) || path.Length == prefix.Length)
				return null;
			return RepoPaths.Relative(path[prefix.Length..]);
		}
	}
}
