/*
 * Masks secrets in free text in three passes: JSON string fields whose names look secret, the
 * token after the Bearer keyword, and any match of the PAT-prefix pattern.
 */
using System.Text.RegularExpressions;

namespace PriroTec.Conductor.Diagnostics;

/// <summary>Gateway PAT'i ekran, log ve yanit icinde maskelenir.</summary>
public static class SecretRedaction
{
    public const string Mask = "••••";
    private static readonly Regex BearerRx = new(@"(Bearer\s+)[A-Za-z0-9._\-]+", RegexOptions.Compiled);

    private static readonly Regex JsonFieldRx = new(
        "(\"([A-Za-z0-9_\\-]+)\"\\s*:\\s*\")[^\"]*(\")",
        RegexOptions.Compiled);

    private static readonly Regex SystemPatRx = new(@"ts_pat_v1_[A-Za-z0-9._\-]+", RegexOptions.Compiled);

    private static readonly HashSet<string> SecretNames = new(StringComparer.Ordinal)
    {
        "token", "pat", "apikey", "secret", "password", "authorization", "credential",
        "bearer", "accesstoken", "refreshtoken", "clientsecret",
    };

    public static string Apply(string text)
    {
        // Only the value between the quotes is replaced: '"api_key": "abc"' normalizes its name to
        // 'apikey', a listed name, and becomes '"api_key": "••••"'.
        text = JsonFieldRx.Replace(text, match => IsSecretName(match.Groups[2].Value)
            ? match.Groups[1].Value + Mask + match.Groups[3].Value
            : match.Value);
        text = BearerRx.Replace(text, "$1" + Mask);
        return SystemPatRx.Replace(text, Mask);
    }

    public static string ApplyValues(string text, IEnumerable<string> values)
    {
        // Longest values go first: with 'abc' and 'abcdef', replacing 'abc' first would leave
        // '••••def' and expose the tail.
        foreach (var value in values.Where(v => v.Length > 0).Distinct(StringComparer.Ordinal).OrderByDescending(v => v.Length))
            text = text.Replace(value, Mask, StringComparison.Ordinal);
        return Apply(text);
    }

    public static IReadOnlyList<string> SystemPats(string text) =>
        SystemPatRx.Matches(text).Select(m => m.Value).Distinct(StringComparer.Ordinal).ToList();

    public static bool IsSecretName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // Underscores and hyphens are dropped and case is folded, so 'Client-Secret' and
        // 'client_secret' both match 'clientsecret'.
        var normalized = name.Replace("_", "").Replace("-", "").ToLowerInvariant();
        return SecretNames.Contains(normalized);
    }
}
