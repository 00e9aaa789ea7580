using System.Text;

namespace PriroTec.Conductor.Dispatch.Paths;

/// <summary>
/// Slash-normalized repo-relative paths and lexical separator-bounded containment. Normalization is deliberately
/// point-fix: forward slashes, no leading or trailing slash.
/// </summary>
public static class RepoPaths
{
    public static string Relative(string path) => path.Trim().Replace('\\', '/').Trim('/');

    /// <summary>
    /// Git's C-style quoted rendering ("..." with \n \t \r \" \\ and 3-digit octal \nnn per byte) is undone to the
    /// raw repo-relative path; an unquoted field is returned as-is. The bytes are decoded as UTF-8. Malformed escapes
    /// return null.
    /// </summary>
    public static string? UnquoteGit(string field)
    {
        if (field.Length < 2 || field[0] != '"' || field[^1] != '"')
        {
            return field;
        }

        var inner = field[1..^1];
        var bytes = new List<byte>(inner.Length);
        for (var i = 0; i < inner.Length; i++)
        {
            if (inner[i] != '\\')
            {
                bytes.AddRange(Encoding.UTF8.GetBytes(inner[i].ToString()));
                continue;
            }

            if (++i >= inner.Length)
            {
                return null;
            }

            switch (inner[i])
            {
                case 'n': bytes.Add((byte)'\n'); continue;
                case 't': bytes.Add((byte)'\t'); continue;
                case 'r': bytes.Add((byte)'\r'); continue;
                case '"': bytes.Add((byte)'"'); continue;
                case '\\': bytes.Add((byte)'\\'); continue;
            }

            // Three-digit octal: \nnn is the byte value itself.
            if (i + 2 >= inner.Length || !IsOctal(inner[i]) || !IsOctal(inner[i + 1]) || !IsOctal(inner[i + 2]))
            {
                return null;
            }

            bytes.Add((byte)((((inner[i] - '0') << 6) + ((inner[i + 1] - '0') << 3)) + (inner[i + 2] - '0')));
            i += 2;
        }

        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    private static bool IsOctal(char c) => c is >= '0' and <= '7';

    /// <summary>
    /// Case-insensitive separator-bounded prefix test: a root covers itself and the entries under it, never a sibling
    /// that merely shares a name prefix.
    /// </summary>
    public static bool Covers(string root, string path)
    {
        var r = Relative(root);
        var p = Relative(path);
        return r.Length > 0 && (p.Equals(r, StringComparison.OrdinalIgnoreCase)
                                || p.StartsWith(r + "/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Absolute form of a path without trailing separators, for ancestry comparisons.</summary>
    public static string Full(string path) => Path.GetFullPath(path).TrimEnd(
        Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Whether either path contains the other (case-insensitive, separator-bounded), comparing absolute roots.
    /// </summary>
    public static bool Overlaps(string a, string b)
    {
        var fa = Full(a) + Path.DirectorySeparatorChar;
        var fb = Full(b) + Path.DirectorySeparatorChar;
        return fa.StartsWith(fb, StringComparison.OrdinalIgnoreCase)
               || fb.StartsWith(fa, StringComparison.OrdinalIgnoreCase);
    }
}
