namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Bir kaynak satirini kod ve yorum olarak ayirir (// ya da /* */, metin icindekiler sayilmaz).</summary>
public static class BuildSourceLine
{
    public static (string Code, string Comment, bool IsCommentOnly) Split(string text)
    {
        var quote = '\0';
        // The loop stops one character early so text[i + 1] is always in range; a lone '/' at the
        // end is never a marker.
        for (var i = 0; i < text.Length - 1; i++)
        {
            var c = text[i];
            if (quote != '\0')
            {
                if (c == '\\') i++;
                else if (c == quote) quote = '\0';
                continue;
            }
            if (c is '"' or '\'' or '`') { quote = c; continue; }
            if (c != '/' || text[i + 1] is not ('/' or '*')) continue;
            var comment = text[(i + 2)..];
            if (text[i + 1] == '*' && comment.IndexOf("*/", StringComparison.Ordinal) is var end and >= 0) comment = comment[..end];
            var code = text[..i];
            // Example: "x = 1; // note" gives ("x = 1; ", "note", false); whitespace-only code
            // makes IsCommentOnly true.
            return (code, comment.Trim(), code.Trim().Length == 0);
        }
        return (text, "", false);
    }
}
