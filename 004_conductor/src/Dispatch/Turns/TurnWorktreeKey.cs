/*
 * Brings a path to one canonical form so that different spellings of the same worktree compare
 * equal. Same then compares two such forms without regard to case.
 */
using System.Text;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>Aynı çalışma ağacını farklı <c>cwd</c> yazarak farklı dosyalara çevirmeye izin vermeyen temsil.</summary>
public static class TurnWorktreeKey
{
    /// <summary>Ayırıcıları '/' yapar, tekrarlanan ve sondaki ayırıcıları atar, <c>C:</c> sürücüsünü <c>/mnt/c</c>
    /// biçimine çevirir; büyük/küçük harf karşılaştırması çağıranda kalır.</summary>
    public static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "";

        var value = path.Trim().Replace('\\', '/');
        // A path that starts with exactly two slashes keeps both of them, so "\\srv\share" becomes
        // "//srv/share" and is not collapsed to a single slash.
        var uncPrefix = value.Length > 2 && value[0] == '/' && value[1] == '/' && value[2] != '/';
        var normalized = new StringBuilder(value.Length);

        if (uncPrefix)
            normalized.Append('/');

        var body = uncPrefix ? value[1..] : value;
        foreach (var ch in body)
            if (ch != '/' || normalized.Length <= (uncPrefix ? 1 : 0) || normalized[normalized.Length - 1] != '/')
                normalized.Append(ch);

        // Trailing slashes are removed, but a bare "/" or a UNC "//x" is kept. For example,
        // "C:\Repo\" becomes "C:/Repo" and then "/mnt/c/Repo".
        while (normalized.Length > (uncPrefix ? 3 : 1) && normalized[normalized.Length - 1] == '/')
            normalized.Length--;

        var text = normalized.ToString();
        return text.Length >= 2 && text[1] == ':' && char.IsAsciiLetter(text[0])
            ? $"/mnt/{char.ToLowerInvariant(text[0])}{text[2..]}"
            : text;
    }

    public static bool Same(string? left, string? right)
    {
        // A blank left path never matches anything, not even another blank path.
        var expected = Normalize(left);
        return expected.Length > 0 && string.Equals(expected, Normalize(right), StringComparison.OrdinalIgnoreCase);
    }
}
