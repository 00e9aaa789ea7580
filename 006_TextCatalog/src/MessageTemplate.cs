/*
 * Parses message text into literal and named-placeholder segments, then renders it by substituting
 * values. TryParse scans the text once, turning doubled braces into literal text. It reports the
 * first error through problem and returns null instead of throwing. Parameters lists each distinct
 * name once, in first-seen order, and Render expects a value for every one.
 */
using System.Globalization;
using System.Text;

namespace PriroTec.TextCatalog;

/// <summary>Message template: named placeholders only; <c>{{</c> and <c>}}</c> are literal braces.</summary>
internal sealed class MessageTemplate
{
    private readonly Segment[] _segments;

    private MessageTemplate(Segment[] segments, string[] parameters)
    {
        _segments = segments;
        Parameters = parameters;
    }

    public IReadOnlyList<string> Parameters { get; }

    /// <summary>Returns <c>null</c> when the text does not parse; <paramref name="problem"/> says why.</summary>
    public static MessageTemplate? TryParse(string text, out string? problem)
    {
        var segments = new List<Segment>();
        var parameters = new List<string>();
        var literal = new StringBuilder();

        var index = 0;
        while (index < text.Length)
        {
            var c = text[index];
            if (c == '{')
            {
                // A doubled opening brace is an escape, so "a{{b" yields literal text "a{b". It is
                // checked first so it is not read as the start of a placeholder.
                if (index + 1 < text.Length && text[index + 1] == '{') { literal.Append('{'); index += 2; continue; }

                // The placeholder ends at the next closing brace, so a nested brace lands inside
                // the name and fails the name check, as "{a{b}" gives name "a{b".
                var close = text.IndexOf('}', index + 1);
                if (close < 0) { problem = $"unclosed placeholder at position {index}"; return null; }

                var name = text[(index + 1)..close];
                if (!IsValidName(name)) { problem = $"invalid placeholder name '{name}' at position {index}"; return null; }

                if (literal.Length > 0) { segments.Add(new Segment(literal.ToString(), false)); literal.Clear(); }
                segments.Add(new Segment(name, true));
                // A name repeated in the text, as in "{x} and {x}", adds two segments but only one
                // parameter.
                if (!parameters.Contains(name, StringComparer.Ordinal)) parameters.Add(name);
                index = close + 1;
            }
            else if (c == '}')
            {
                if (index + 1 < text.Length && text[index + 1] == '}') { literal.Append('}'); index += 2; continue; }
                // A lone closing brace outside a placeholder is an error rather than literal text.
                problem = $"unmatched '}}' at position {index}"; return null;
            }
            else
            {
                literal.Append(c); index++;
            }
        }
        if (literal.Length > 0) segments.Add(new Segment(literal.ToString(), false));

        problem = null;
        return new MessageTemplate(segments.ToArray(), parameters.ToArray());
    }

    /// <param name="values">A value for every name in <see cref="Parameters"/>.</param>
    public string Render(IReadOnlyDictionary<string, object?> values)
    {
        var result = new StringBuilder();
        foreach (var segment in _segments)
        {
            if (!segment.IsParameter) { result.Append(segment.Text); continue; }
            var value = values[segment.Text];
            // Formattable values use the invariant culture, so 1.5 renders as "1.5" under any
            // current culture; null renders as empty text.
            result.Append(value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "");
        }
        return result.ToString();
    }

    /// <summary>ASCII identifier: a letter or underscore first, then letters, digits or underscores.</summary>
    private static bool IsValidName(string name)
    {
        if (name.Length == 0 || (!char.IsAsciiLetter(name[0]) && name[0] != '_')) return false;
        foreach (var c in name)
            if (!char.IsAsciiLetterOrDigit(c) && c != '_') return false;
        return true;
    }

    private readonly record struct Segment(string Text, bool IsParameter);
}
