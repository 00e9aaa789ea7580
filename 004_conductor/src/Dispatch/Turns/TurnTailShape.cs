namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// One resolved user line on the observed surface: the zero-based wire line of
/// the turn this sentence seeded, the byte offset of that line in the
/// transcript, and the SHA-256 of its blank-trimmed text, the same
/// normalisation <see cref="HashOf(string)" /> applies.
/// </summary>
public sealed record TurnUserInput(int Line, long Offset, string Sha256)
{
    /// <summary>
    /// The blank-trimmed SHA-256 (lower-case hex) of a text. Line separators
    /// are normalised to "\n" and the text trimmed BEFORE hashing, so leading
    /// and trailing blanks and Windows line endings do not break a match.
    /// </summary>
    public static string HashOf(string text)
    {
        return System.Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text.Replace("\r\n", "\n").Trim())));
    }
}
