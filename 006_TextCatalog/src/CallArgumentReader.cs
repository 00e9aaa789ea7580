using System.Text;
using System.Text.RegularExpressions;

namespace PriroTec.TextCatalog;

/// <summary>Reads the arguments of a call written in C# (<c>.Text("key.path", ("name", value))</c>), token by token.</summary>
/// <remarks>Brackets and commas inside string or char literals, interpolation holes and comments do not unbalance the count;
/// this is what a regular expression cannot do.</remarks>
internal static partial class CallArgumentReader
{
    /// <summary>Reads the arguments of an open call; <c>null</c> when the text ends before the balancing <c>)</c>
    /// or a bracket, literal or comment does not match.</summary>
    public static IReadOnlyList<CallArgument>? Read(string text, int start, out int end)
    {
        var arguments = new List<CallArgument>();
        var segment = new StringBuilder();
        var nesting = 0;
        var i = start;
        end = -1;
        while (i < text.Length)
        {
            switch (text[i])
            {
                case '(' or '[' or '{':
                    nesting++;
                    break;
                case ')' or ']' or '}' when nesting > 0:
                    nesting--;
                    break;
                case ')' when nesting == 0:
                    if (arguments.Count > 0 || segment.ToString().Trim().Length > 0)
                        arguments.Add(ToArgument(segment));
                    end = i;
                    return arguments;
                case ']' or '}':
                    return null;
                case ',' when nesting == 0:
                    arguments.Add(ToArgument(segment));
                    segment.Clear();
                    i++;
                    continue;
                case '/' when i + 1 < text.Length && text[i + 1] is '*' or '/':
                    if (!TrySkipComment(text, ref i))
                        return null;
                    segment.Append(' ');
                    continue;
                case '"' or '@' or '$' or '\'':
                    var literalStart = i;
                    if (!TrySkipLiteral(text, ref i))
                        return null;
                    segment.Append(text, literalStart, i - literalStart);
                    continue;
            }

            segment.Append(text[i]);
            i++;
        }

        return null;
    }

    /// <summary>A plain C# string literal (no interpolation, no verbatim) as its content; <c>null</c> otherwise.</summary>
    [GeneratedRegex("^\"(?<value>[^\"\\\\\\r\\n]*)\"$", RegexOptions.CultureInvariant)]
    private static partial Regex PlainLiteralPattern();

    /// <returns>The content of a plain string literal; <c>null</c> for any other expression.</returns>
    public static string? PlainStringLiteral(string expression)
    {
        var match = PlainLiteralPattern().Match(expression);
        return match.Success ? match.Groups["value"].Value : null;
    }

    /// <summary>A tuple literal's name: the first component of <c>("module.key", output)</c>.</summary>
    public static string? TupleLiteralName(string expression)
    {
        if (expression.Length < 2 || expression[0] != '(' || expression[^1] != ')')
            return null;

        var arguments = Read(expression, start: 1, out var end);
        if (arguments == null || end != expression.Length - 1 || arguments.Count < 2)
            return null;

        return PlainStringLiteral(arguments[0].Expression);
    }

    /// <summary>C# named argument syntax.</summary>
    [GeneratedRegex("^(?<name>@?[A-Za-z_][A-Za-z0-9_]*)\\s*:(?!:)(?<expr>.*)$", RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex NamedArgumentPattern();

    private static CallArgument ToArgument(StringBuilder segment)
    {
        var expression = segment.ToString().Trim();
        var match = NamedArgumentPattern().Match(expression);
        return match.Success
            ? new CallArgument(match.Groups["name"].Value.TrimStart('@'), match.Groups["expr"].Value.Trim())
            : new CallArgument(Name: null, expression);
    }

    /// <summary>Steps over a comment; <c>false</c> without a closing tag.</summary>
    private static bool TrySkipComment(string text, ref int i)
    {
        if (text[i + 1] == '/')
        {
            var idx = text.IndexOf('\n', i);
            i = idx < 0 ? text.Length : idx; // the line ends after the comment
            return true;
        }

        var end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
        if (end < 0)
            return false;

        i = end + 2;
        return true;
    }

    /// <summary>Steps over the C# string or char literal at the quote mark (escapes, verbatim, interpolation holes).</summary>
    /// <remarks><c>false</c> when a single-line literal does not close or a hole is unbalanced; then this is no literal.</remarks>
    private static bool TrySkipLiteral(string text, ref int i)
    {
        if (text[i] == '\'')
            return TrySkipChar(text, ref i);

        var p = i;
        var interpolation = 0;
        var verbatim = false;
        while (p < text.Length && text[p] is '$' or '@')
        {
            if (text[p] == '$')
                interpolation++;
            else
                verbatim = true;
            p++;
        }

        if (p >= text.Length || text[p] != '"')
        {
            // just an @ identifier, $ without a string, ...: one token long
            i = p == i ? i + 1 : p;
            return true;
        }

        // raw string literal: at least three quotes, closed by as many
        var quotes = 0;
        while (p + quotes < text.Length && text[p + quotes] == '"')
            quotes++;
        if (quotes >= 3 && !verbatim)
        {
            var terminator = new string('"', quotes);
            var end = text.IndexOf(terminator, p + quotes, StringComparison.Ordinal);
            if (end < 0)
                return false;

            i = end + quotes;
            while (i < text.Length && text[i] == '"')
                i++;
            return true;
        }

        if (quotes == 2)
        {
            if (!verbatim || p + 2 >= text.Length || text[p + 2] != '"')
            {
                i = p + 2; // an empty string literal, not the opener of a multi-line one
                return true;
            }
        }

        i = p + 1;
        while (i < text.Length)
        {
            var c = text[i];
            if (c == '"')
            {
                if (verbatim && i + 1 < text.Length && text[i + 1] == '"')
                {
                    i += 2; // "" inside a verbatim literal
                    continue;
                }

                i++;
                return true;
            }

            if (!verbatim && c == '\\')
            {
                i += 2; // an escape sequence
                continue;
            }

            if (!verbatim && c is '\n' or '\r')
                return false; // a regular literal does not span lines

            if (interpolation > 0 && c == '{')
            {
                if (i + 1 < text.Length && text[i + 1] == '{')
                    i += 2;
                else if (!TrySkipHole(text, ref i))
                    return false;
                continue;
            }

            i++;
        }

        return false;
    }

    /// <summary>Steps over an interpolation hole's expression, whose own literals may hold the closing brace.</summary>
    private static bool TrySkipHole(string text, ref int i)
    {
        var nesting = 0;
        i++;
        while (i < text.Length)
        {
            switch (text[i])
            {
                case '(' or '[' or '{':
                    nesting++;
                    break;
                case ')' or ']' or '}' when nesting > 0:
                    nesting--;
                    break;
                case '}' when nesting == 0:
                    i++;
                    return true;
                case ')' or ']':
                    return false;
                case '"' or '@' or '$' or '\'':
                    if (!TrySkipLiteral(text, ref i))
                        return false;
                    continue;
            }

            i++;
        }

        return false;
    }

    /// <summary>Steps over a character literal; <c>false</c> when it does not close on this line.</summary>
    private static bool TrySkipChar(string text, ref int i)
    {
        var p = i + 1;
        while (p < text.Length)
        {
            var c = text[p];
            if (c is '\n' or '\r')
                return false;
            if (c == '\\')
            {
                p += 2;
                continue;
            }

            if (c == '\'')
            {
                i = p + 1;
                return true;
            }

            p++;
        }

        return false;
    }
}
