using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

public static partial class SourceImports
{
	public static readonly IReadOnlySet<string> Extensions
		= new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{ ".ts", ".tsx", ".mts", ".cts", ".js", ".jsx", ".mjs", ".cjs", ".vue" };

	private static readonly string[] ResolveExtensions
		= [".ts", ".tsx", ".mts", ".cts", ".js", ".jsx", ".mjs", ".cjs",
			".vue", ".json", ".d.ts"];

	/// TypeScript projects often import the emitted JavaScript name and rely on
	/// the compiler to map it back to the source name during build. Dispatch
	/// reads sources directly, so this mapping has to be explicit for the
	/// supported ESM extension pairs.
	private static readonly (string Emitted, string Source)[] EmittedExtensions =
	[
		(".js", ".ts"), (".js", ".tsx"), (".jsx", ".tsx"),
		(".mjs", ".mts"), (".cjs", ".cts"),
	];

	/// Words after which a slash begins a regular expression rather than
	/// dividing.
	#region engine
	private static readonly IReadOnlySet<string> RegexAfterWord
		= new HashSet<string>(StringComparer.Ordinal)
		{
			"return", "typeof", "case", "do", "else", "in", "instanceof",
			"new", "delete", "void", "throw", "yield", "await", "of",
		};

	[GeneratedRegex(@"<script\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex ScriptOpen();

	private static int LineAt(string s, int index)
	{
		int line = 1;
		for (int i = 0; i < index; i++) if (s[i] == '\n') line++;
		return line;
	}

	private readonly record struct Token(Kind Kind, string Text, int Line)
	{
		public bool Is(Kind kind, string text) => Kind == kind && Text == text;
	}

	private enum Kind { Ident, Punct, Str, Other }

	/// Walk the module-import token shapes in a token stream. A specifier is a
	/// direct operand position, and a member named `import`
	/// (`obj.import("lit")`) is not a load.
	private static IEnumerable<SourceImport> Imports(string file,
		List<Token> t)
	{
		for (int i = 0; i < t.Count; i++)
		{
			if (t[i].Kind != Kind.Ident) continue;
			if (i > 0 && t[i - 1].Is(Kind.Punct, ".")) continue;
			switch (t[i].Text)
			{
				case "import" when At(t, i + 1, Kind.Punct, "("):
					if (At(t, i + 2, Kind.Str))
						yield return new SourceImport(file, t[i + 2].Line, t[i + 2].Text);
					break;
				case "import":
				{
					if (At(t, i + 1, Kind.Str))
						yield return new SourceImport(file, t[i + 1].Line, t[i + 1].Text);
					else if (Clause(t, i + 1) is { } name)
						yield return new SourceImport(file, name.Line, name.Text);
					break;
				}
				case "export" when Clause(t, i + 1) is { } module:
					yield return new SourceImport(file, module.Line, module.Text);
					break;
				case "require" when At(t, i + 1, Kind.Punct, "(")
					&& At(t, i + 2, Kind.Str) && At(t, i + 3, Kind.Punct, ")"):
					yield return new SourceImport(file, t[i + 2].Line, t[i + 2].Text);
					break;
			}
		}
	}

	/// The `from "…"` of an ES module `import`/`export` statement, if `j` is
	/// one. Brace depth decides whether a `from` is part of the clause: a
	/// named member may itself be `from`, as in `{ read as from }`, in which
	/// case only a `from` outside every brace ends the clause.
	private static SourceImports.Token? Clause(List<Token> t, int j)
	{
		int brace = 0;
		for (; j < t.Count; j++)
		{
			var tok = t[j];
			if (brace == 0 && tok.Is(Kind.Ident, "from")
				&& At(t, j + 1, Kind.Str))
				return t[j + 1];
			if (tok.Is(Kind.Punct, "{")) brace++;
			else if (tok.Is(Kind.Punct, "}"))
			{
				if (--brace < 0) return null;
				if (brace == 0)
				{
					// The closing brace ends an `export { … }` clause; what
					// follows it must be `from`, else it was a block, not a
					// clause.
					return At(t, j + 1, Kind.Ident, "from") && At(t, j + 2, Kind.Str)
						? t[j + 2] : null;
				}
			}
			else if (brace <= 0 && tok.Kind != Kind.Ident && !tok.Is(Kind.Punct, ",")
				&& !tok.Is(Kind.Punct, "*"))
				return null;
		}
		return null;
	}

	private static bool At(List<Token> t, int i, Kind kind, string? text = null)
		=> i < t.Count && t[i].Kind == kind && (text is null || t[i].Text == text);

	/// Tokens the scan acts on, plus `Other` for everything else so that token-
	/// adjacency (`.import`) still sees every word.
	///
	/// Regex literals matter because they can legally contain characters that
	/// otherwise open or close expression scanning: `/"/`, `/'/`, `/`/`, and
	/// `/${/`. Template literals need a stack because `${...}` is ordinary
	/// JavaScript nested inside another lexical context. String tokens remain
	/// literal slices, including completely empty strings and `\<newline>`
	/// continuations.
	///
	/// Outside JSX, three lexically ambiguous forms are fail-fast rather than
	/// guessed: an unescaped newline inside a quoted string, a regex literal
	/// that does not close before end of line, and a template expression that
	/// does not close before end of input.
	/// Regex is classified by what can *precede* a slash: an operand means
	/// the slash divides, otherwise it opens one.
	private static List<Token> Tokenize(string s, int start, int end, int line, bool jsx)
	{
		var tokens = new List<Token>();
		var templates = new Stack<int>();
		int i = start;
		while (i < end)
		{
			char c = s[i];
			if (c == '\n') { line++; i++; continue; }
			if (char.IsWhiteSpace(c)) { i++; continue; }
			if (c == '/' && i + 1 < end && s[i + 1] == '/')
			{
				// A line comment can contain any character that would otherwise
				// start a string or an expression. Keep its newline for ordinary
				// line/location accounting.
				while (i < end && s[i] != '\n') i++;
				continue;
			}
			if (c == '/' && i + 1 < end && s[i + 1] == '*')
			{
				int close = s.IndexOf("*/", i + 2, end - i - 2, StringComparison.Ordinal);
				if (close < 0) throw new FormatException(ConductorMessages.Text(
					"build.import.unclosed#comment", ("line", line)));
				line += Count(s, i, close, '\n');
				i = close + 2;
				continue;
			}
			if (c is '"' or '\'')
			{
				int quoteEnd = StringEnd(s, i, end, c, ref line);
				if (quoteEnd < 0)
				{
					// In JSX text an apostrophe is not a string delimiter, so an
					// unclosed quote there skips to end of line. Reject only
					// ordinary code.
					if (!jsx) throw new FormatException(ConductorMessages.Text(
						"build.import.unclosed#string", ("line", line)));
					while (i < end && s[i] != '\n') i++;
					continue;
				}
				tokens.Add(new Token(Kind.Str, s[(i + 1)..quoteEnd], line));
				i = quoteEnd + 1;
				continue;
			}
			if (c == '`')
			{
				int templateLine = line;
				var (after, closed) = Template(s, i + 1, end, ref line, templates);
				tokens.Add(closed
					? new Token(Kind.Str, s[(i + 1)..(after - 1)], templateLine)
					: new Token(Kind.Other, "`", templateLine));
				i = after;
				continue;
			}
			if (c == '}' && templates.Count > 0 && templates.Peek() == 0)
			{
				templates.Pop();
				i = Template(s, i + 1, end, ref line, templates).Item1;
				continue;
			}
			if (c == '/' && RegexAllowed(tokens, jsx))
			{
				int regexEnd = RegexEnd(s, i, end);
				if (regexEnd >= 0)
				{
					tokens.Add(new Token(Kind.Other, "/", line));
					i = regexEnd + 1;
					while (i < end && char.IsAsciiLetter(s[i])) i++;
					continue;
				}
				// Outside JSX an unclosed literal is rejected; in JSX the slash
				// falls through to the punctuation branch.
				if (!jsx) throw new FormatException(ConductorMessages.Text(
					"build.import.unclosed#regex", ("line", line)));
			}
			if (char.IsLetter(c) || c is '$' or '_')
			{
				int begin = i;
				while (i < end && (char.IsLetterOrDigit(s[i]) || s[i] is '$' or '_')) i++;
				tokens.Add(new Token(Kind.Ident, s[begin..i], line));
			}
			else if (char.IsAsciiDigit(c))
			{
				while (i < end && (char.IsAsciiLetterOrDigit(s[i]) || s[i] is '.' or '_')) i++;
				tokens.Add(new Token(Kind.Other, "0", line));
			}
			else
			{
				if (templates.Count > 0)
				{
					if (c == '{') templates.Push(templates.Pop() + 1);
					else if (c == '}') templates.Push(templates.Pop() - 1);
				}
				tokens.Add(new Token(Kind.Punct, c.ToString(), line));
				i++;
			}
		}
		if (templates.Count > 0)
			throw new FormatException(ConductorMessages.Text(
				"build.import.unclosed#template.expression", ("line", line)));
		return tokens;
	}

	/// <summary>The end of a quoted-string literal that opened at <paramref name="i" />, or -1 when it hits a line end or EOF.</summary>
	/// <returns>The index of the closing quote, with <paramref name="line" /> advanced past any newlines an escape-continuation crossed.</returns>
	private static int StringEnd(string s, int i, int end, char quote, ref int line)
	{
		int newlines = 0;
		for (int j = i + 1; j < end; j++)
		{
			if (s[j] == '\\')
			{
				if (j + 1 < end && s[j + 1] == '\n') newlines++;
				j++;
			}
			else if (s[j] == quote) { line += newlines; return j; }
			else if (s[j] == '\n') return -1;
		}
		return -1;
	}

	private static (int After, bool Closed) Template(
		string s, int i, int end, ref int line, Stack<int> templates)
	{
		for (int j = i; j < end; j++)
		{
			if (s[j] == '\\')
			{
				if (j + 1 < end && s[j + 1] == '\n') line++;
				j++;
			}
			else if (s[j] == '\n') line++;
			else if (s[j] == '`') return (j + 1, true);
			else if (s[j] == '$' && j + 1 < end && s[j + 1] == '{')
			{
				templates.Push(0);
				return (j + 2, false);
			}
		}
		throw new FormatException(
			ConductorMessages.Text("build.import.unclosed#template",
				("line", line)));
	}

	private static int RegexEnd(string s, int i, int end)
	{
		bool set = false;
		for (int j = i + 1; j < end; j++)
		{
			if (s[j] == '\\') j++;
			else if (s[j] == '\n') return -1;
			else if (s[j] == '[') set = true;
			else if (s[j] == ']') set = false;
			else if (s[j] == '/' && !set) return j;
		}
		return -1;
	}

	private static bool RegexAllowed(List<Token> tokens, bool jsx)
	{
		// In JSX a slash after `<` closes a tag rather than opening a regex.
		if (tokens.Count == 0) return true;
		var last = tokens[^1];
		return last.Kind switch
		{
			Kind.Punct => last.Text is not (")" or "]" or "}")
				&& !(jsx && last.Text == "<"),
			Kind.Ident => RegexAfterWord.Contains(last.Text),
			_ => false,
		};
	}

	private static int Count(string s, int from, int to, char c)
	{
		int count = 0;
		for (int i = from; i < to; i++) if (s[i] == c) count++;
		return count;
	}
	/// The candidate grammar `git grep` looks for: a quoted or template string
	/// that is `.` or `..`, optionally followed by a path beginning with `/`.
	public const string CandidatePattern
		= "['\"`]\\.\\.?(/[^'\"`]*)?['\"`]";
	#endregion

	public static bool IsSource(string path)
	{
		string rel = RepoPaths.Relative(path);
		return Extensions.Contains(Path.GetExtension(rel))
			&& !rel.Split('/').Contains("node_modules",
				StringComparer.OrdinalIgnoreCase);
	}

	public static bool Inside(string dir, string path)
		=> RepoPaths.Relative(dir).Length == 0
		|| RepoPaths.Covers(dir, path);

	/// The one command that discovers source occurrences at `commit`: absent for
	/// the working tree (which also wants untracked files) and the commit
	/// itself otherwise (only tracked content exists there). `-o` reports each
	/// match on its own, so a shared line holding two load sites yields two
	/// records, while `-z` keeps the file name unambiguous by ending it with a
	/// NUL byte.
	public static IReadOnlyList<string> GrepArguments(string? commit) =>
		[
			"grep", "-n", "-o", "-I", "-z", "-E",
			.. (commit is null ? new[] { "--untracked" } : Array.Empty<string>()),
			"-e", CandidatePattern,
			.. (commit is null ? Array.Empty<string>() : new[] { commit }),
			"--",
			// every extension with a glob so nested directories match, with
			// node_modules excluded.
			.. Extensions.Select(e => ":(glob)**/*" + e),
			":(exclude,glob)**/node_modules/**",
		];

	/// One `git grep` that reports every candidate occurrence: file → (line,
	/// specifier). A failed or unparsable run yields no index, only the reason
	/// the scan is incomplete.
	public static async Task<(IReadOnlyDictionary<string, IReadOnlyList<(int Line, string Specifier)>>? Value, string? Incomplete)>
		GrepAsync(IProcessRunner runner, string root, string? commit, CancellationToken ct)
	{
		try
		{
			var result = await runner.RunAsync("git", GrepArguments(commit), root, cancellationToken: ct);
			// Exit 1 with nothing on stderr is git grep's "no match".
			if (result.ExitCode == 1 && string.IsNullOrWhiteSpace(result.Stderr))
				return (new Dictionary<string, IReadOnlyList<(int, string)>>(), null);
			if (!result.Success)
				return (null, ConductorMessages.Text("build.import.scan.failed#exit",
					("exit", result.ExitCode), ("stderr", result.Stderr.Trim())));
			return (ParseGrep(result.Stdout, commit), null);
		}
		catch (FormatException ex)
		{
			return (null, ConductorMessages.Text(
				"build.import.scan.unparsed", ("error", ex.Message)));
		}
		catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
		{
			return (null, ConductorMessages.Text("build.import.scan.failed#exception",
				("type", ex.GetType().Name), ("error", ex.Message)));
		}
	}

	/// The source files inside `dir` that hold an import escaping `dir`.
	public static IReadOnlyList<string> Candidates(
		IReadOnlyDictionary<string, IReadOnlyList<(int Line, string Specifier)>> index, string dir)
		=> index
			.Where(e => IsSource(e.Key) && Inside(dir, e.Key)
				&& e.Value.Any(v => Escapes(e.Key, v.Specifier, dir)))
			.Select(e => e.Key)
			.Order(StringComparer.OrdinalIgnoreCase)
			.ToList();

	/// The source files holding an import that escapes the innermost package
	/// (a directory with a `package.json`) that covers them.
	public static HashSet<string> Escaping(
		IReadOnlyDictionary<string, IReadOnlyList<(int Line, string Specifier)>> index,
		IEnumerable<string> files)
	{
		var packages = files
			.Where(f => BuildStepGraph.FileName(f).Equals(
				"package.json", StringComparison.OrdinalIgnoreCase))
			.Select(BuildStepGraph.Parent)
			.Where(d => d.Length > 0)
			.ToList();
		return index
			.Where(e => IsSource(e.Key) && e.Value.Any(v => Escapes(e.Key, v.Specifier,
				packages.Where(p => RepoPaths.Covers(p, e.Key)).MaxBy(p => p.Length)
					?? e.Key)))
			.Select(e => e.Key)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
	}

	/// Fold `git grep` records into the candidate index. A record must split
	/// at the NUL header's only separator or the scan is incomplete; a shared
	/// line yields one record per match and candidate resolution consumes each
	/// independently.
	public static IReadOnlyDictionary<string, IReadOnlyList<(int Line, string Specifier)>>
		ParseGrep(string stdout, string? commit)
	{
		string? prefix = commit is null ? null : commit + ":";
		var files = new Dictionary<string, List<(int, string)>>(StringComparer.OrdinalIgnoreCase);
		foreach (var raw in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
		{
			var record = raw.TrimEnd('\r');
			int nul = record.IndexOf('\0');
			if (nul <= 0) throw new FormatException(ConductorMessages.Text(
				"build.import.grep.record.unparsed", ("record", record.Replace('\0', '|'))));
			string file = record[..nul];
			if (prefix is not null && file.StartsWith(prefix, StringComparison.Ordinal))
				file = file[prefix.Length..];
			var body = record[(nul + 1)..];
			int p = 0;
			while (p < body.Length && char.IsAsciiDigit(body[p])) p++;
			if (p == 0 || p >= body.Length || body[p] is not (':' or '\0') || body.Length - p < 3)
				throw new FormatException(ConductorMessages.Text(
					"build.import.grep.record.unparsed", ("record", record.Replace('\0', '|'))));
			var match = body[(p + 1)..];
			string key = RepoPaths.Relative(file);
			if (!files.TryGetValue(key, out var occurrences)) files[key] = occurrences = [];
			occurrences.Add((int.Parse(body[..p]),
				match[1..(match.Length - 1)]));
		}
		return files.ToDictionary(e => e.Key, e => (IReadOnlyList<(int, string)>)e.Value,
			StringComparer.OrdinalIgnoreCase);
	}

	/// The repository-relative path a quoted specifier names, lexically — no
	/// filesystem touch. Null when the specifier climbs above the repository
	/// root.
	public static string? Target(string file, string specifier)
	{
		var parts = new List<string>();
		foreach (var part in $"{BuildStepGraph.Parent(file)}/{specifier}"
			.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
		{
			if (part == ".") continue;
			if (part == "..")
			{
				if (parts.Count == 0) return null;
				parts.RemoveAt(parts.Count - 1);
			}
			else parts.Add(part);
		}
		return string.Join('/', parts);
	}

	public static bool Escapes(string file, string specifier, string dir)
		=> Target(file, specifier) is not { } target || !Inside(dir, target);

	/// Directory-only specifiers name no file.
	public static bool DirectoryOnly(string specifier)
		=> specifier is "." or ".." || specifier.EndsWith('/')
			|| specifier.EndsWith("/.", StringComparison.Ordinal)
			|| specifier.EndsWith("/..", StringComparison.Ordinal);

	/// <summary>
	/// The file a specifier's lexical target resolves to. A directory-only
	/// name resolves to the directory itself when it holds a `package.json`,
	/// else to its `index` file. Any other target resolves as written, with a
	/// module extension, or to the source behind an emitted extension, and
	/// last to the target as a directory that holds files.
	/// </summary>
	public static string? ResolveTarget(IBuildTreeView tree, string target,
		bool directoryOnly, out bool isDir)
	{
		isDir = false;
		if (directoryOnly)
		{
			var files = tree.FilesIn(target)
				.Select(RepoPaths.Relative)
				.ToHashSet(StringComparer.OrdinalIgnoreCase);
			if (files.Any(f => BuildStepGraph.FileName(f).Equals(
					"package.json", StringComparison.OrdinalIgnoreCase)))
			{
				isDir = true;
				return target;
			}
			return ResolveExtensions.Select(e => BuildStepGraph.Join(target, "index" + e))
				.FirstOrDefault(files.Contains);
		}
		string parent = BuildStepGraph.Parent(target);
		var universe = tree.FilesIn(parent).Select(RepoPaths.Relative)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		var candidates = new List<string> { target };
		candidates.AddRange(ResolveExtensions.Select(e => target + e));
		IEnumerable<string> resolving = candidates;
		foreach (var (emitted, source) in EmittedExtensions)
			if (target.EndsWith(emitted, StringComparison.OrdinalIgnoreCase))
				resolving = resolving.Append(target[..^emitted.Length] + source);
		if (resolving.FirstOrDefault(universe.Contains) is { } file) return file;
		if (tree.FilesIn(target).Count > 0) { isDir = true; return target; }
		return null;
	}

	/// Every relative module-import occurrence in a source file. A `.vue`
	/// single-file component is scanned only inside its `<script>` blocks;
	/// `.tsx` and `.jsx` files are tokenized with JSX tolerance.
	public static IReadOnlyList<SourceImport> Scan(string file, string content)
	{
		string rel = RepoPaths.Relative(file);
		string extension = Path.GetExtension(rel);
		var imports = new List<SourceImport>();
		if (extension.Equals(".vue", StringComparison.OrdinalIgnoreCase))
		{
			foreach (Match open in ScriptOpen().Matches(content))
			{
				int bodyStart = open.Index + open.Length;
				int close = content.IndexOf("</script>", bodyStart, StringComparison.OrdinalIgnoreCase);
				if (close < 0) throw new FormatException(ConductorMessages.Text(
					"build.import.unclosed#script", ("line", LineAt(content, open.Index))));
				imports.AddRange(Imports(rel,
					Tokenize(content, bodyStart, close, LineAt(content, bodyStart), false)));
			}
		}
		else
		{
			bool jsx = extension.Equals(".tsx", StringComparison.OrdinalIgnoreCase)
				|| extension.Equals(".jsx", StringComparison.OrdinalIgnoreCase);
			imports.AddRange(Imports(rel, Tokenize(content, 0, content.Length, 1, jsx)));
		}
		return imports.Where(i => i.Specifier.StartsWith('.')).Distinct().ToList();
	}
}
