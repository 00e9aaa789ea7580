using System.Text;
using System.Text.RegularExpressions;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// A subject-item path pattern — project-root-relative, forward slashes, the glob language
/// distribution patterns use: <c>*</c> matches within one segment (no <c>/</c>), <c>**</c> matches
/// across segments (zero or more). Case-insensitive — the shortlist names paths as written and the
/// tree agent's globs are case-folding on Windows, so a case-sensitive match here would be the odd
/// one that disagrees.
/// </summary>
/// <remarks>
/// Compiled to a single regex, run with <see cref="RegexOptions.NonBacktracking"/>: a pattern is
/// loaded TEXT from an input-locked document, so its matching is bounded LINEAR work over the path
/// (input length x pattern size) — never catastrophically backtracking, whatever the pattern, which
/// is the point of routing it through the linear-time runner. The timeout stays as belt-and-braces
/// and throws rather than hanging, should the pathological shape ever arise after all; SKIP (with
/// the reason recorded) is ProbeSuite's timeout answer — the right one for a boot cache that runs
/// at startup.
/// </remarks>
public sealed class SubjectPathPattern
{
    private readonly Regex regex;

    private SubjectPathPattern(string text, Regex regex)
    {
        Text = text;
        this.regex = regex;
    }

    /// <summary>The pattern as written — what the boot cache shows the decomposing reader.</summary>
    public string Text { get; }

    /// <summary>Whether a project-root-relative, forward-slash <paramref name="path"/> falls under this pattern.</summary>
    public bool Matches(string path) => regex.IsMatch(path.Replace('\\', '/'));

    /// <summary>
    /// Parses one pattern. A shape that cannot be matched HONESTLY is a FAILURE (its reason, in the
    /// user's Language, as the second element), never a best-effort pattern: a pattern that matches
    /// less than its author meant is a review that quietly passes what it was sent to reject — named
    /// and shaped on the offline tier, like every other declaration-quality refusal. Refused loudly:
    /// <list type="bullet">
    /// <item>empty or whitespace-padded; a backslash (the vocabulary is forward slashes — two ways to
    /// spell a path would be two patterns spelling one intent);</item>
    /// <item>rooted — an absolute path or a drive prefix (the vocabulary is project-root-relative);</item>
    /// <item>a syntax character outside the vocabulary — <c>? [ ] { } !</c> (the glob dialects'
    /// operators this language has never meant: a pattern written in another language would otherwise
    /// match NOTHING, silently — the self-oracle's failure shape);</item>
    /// <item>an empty segment, or <c>.</c>/<c>..</c> — a segment naming no path, and <c>..</c> an
    /// escape from the project root the vocabulary never permits;</item>
    /// <item><c>**</c> adjoined to other characters in one segment (the documented vocabulary has
    /// no <c>a**b</c>; as a glob dialect it collapses to a single <c>*</c>, so it is declared REJECTED
    /// rather than quietly reading as another spelling of that).</item>
    /// </list>
    /// </summary>
    public static (SubjectPathPattern? Parsed, string? Failure) Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return (null, ConductorMessages.Text("build.subject.pattern.invalid#part.empty"));
        if (text != text.Trim())
            return (null, ConductorMessages.Text("build.subject.pattern.invalid#part.whitespace"));
        if (text.Contains('\\'))
            return (null, ConductorMessages.Text("build.subject.pattern.invalid#part.backslash"));
        if (text.StartsWith('/') || text.Length > 1 && text[1] == ':')
            return (null,
                ConductorMessages.Text("build.subject.pattern.invalid#part.absolute"));
        if (text.IndexOfAny(Undefined) is >= 0 and var at)
            return (null,
                ConductorMessages.Text("build.subject.pattern.invalid#part.syntax",
                    ("char", text[at])));

        var segments = text.Split('/');
        var regex = new StringBuilder("^");
        for (var i = 0; i < segments.Length; i++)
        {
            var segment = segments[i];
            var last = i == segments.Length - 1;
            if (segment.Length == 0 || segment == "." || segment == "..")
                return (null, ConductorMessages.Text("build.subject.pattern.invalid#part.segment"));
            if (segment == "**")
                regex.Append(last ? ".*" : "(?:[^/]+/)*");
            else if (segment.Contains("**", StringComparison.Ordinal))
                return (null,
                    ConductorMessages.Text("build.subject.pattern.invalid#part.globstar"));
            else
            {
                regex.Append(Regex.Escape(segment).Replace("\\*", "[^/]*", StringComparison.Ordinal));
                if (!last) regex.Append('/');
            }
        }
        regex.Append('$');

        var compiled = new Regex(
            regex.ToString(),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking,
            MatchTimeout);
        return (new SubjectPathPattern(text, compiled), null);
    }

    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(200);

    private static readonly char[] Undefined = ['?', '[', ']', '{', '}', '!'];
}
