namespace PriroTec.Conductor.Dispatch.Builds;

using System.Globalization;
using System.Text.RegularExpressions;
using PriroTec.Conductor.Dispatch.Paths;

/// <summary>
/// Bir depo klasorundeki surum sabitlerini arama ciktisindan okuyan kaynak
/// tanimi: adi, kok yolu, aranan litteral ve sabitleri yakalayan desen.
/// </summary>
public sealed record BuildSequenceSource(string Name, string Root, string Literal, Regex Pattern)
{
    /// <summary>
    /// Persistence altindaki <c>const int ...Version</c> sabitlerini tarayan kaynak.
    /// </summary>
    public static BuildSequenceSource ConductorSchema { get; } =
        new("conductor-schema", "client/conductor/service/Persistence", "const int", new Regex(
            @"\bconst\s+int\s+(?<name>\w+Version)\s*=\s*(?<number>\d+)\s*;",
            RegexOptions.Compiled | RegexOptions.CultureInvariant));

    /// <summary>Bilinen kaynaklar.</summary>
    public static IReadOnlyList<BuildSequenceSource> Known { get; } = [ConductorSchema];

    /// <summary>Verilen yollardan en az biri kaynak kokunun altinda mi?</summary>
    public bool Touched(IEnumerable<string> paths) => paths.Any(p => RepoPaths.Covers(this.Root, p));

    /// <summary>
    /// Arama ciktisindaki <c>rev:yol:satir</c> satirlarindan girdileri cikarir;
    /// bicim uyumsuzsa null.
    /// </summary>
    public IReadOnlyList<BuildSequenceEntry>? Parse(string rev, string stdout)
    {
        var entries = new List<BuildSequenceEntry>();
        var prefix = rev + ":";
        foreach (var raw in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0)
                continue;
            if (!line.StartsWith(prefix, StringComparison.Ordinal))
                return null;
            var body = line[prefix.Length..];
            var colon = body.IndexOf(':');
            if (colon <= 0)
                return null;
            var path = body[..colon];
            foreach (Match m in this.Pattern.Matches(body[(colon + 1)..]))
            {
                if (!int.TryParse(m.Groups["number"].Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var number))
                    continue;
                entries.Add(new BuildSequenceEntry(m.Groups["name"].Value, number, path));
            }
        }
        return entries;
    }
}
