/*
 * Lists the Cursor runner's models by running the configured command on the agent path plus "
 * models" and parsing its stdout. A non-success exit gives an unmeasured outcome with no models,
 * whose reason is stderr or, when stderr is blank, stdout. Otherwise each line is trimmed and
 * matched, and lines that don't match, such as headers, are dropped.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using PriroTec.AgentCli;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Process;

namespace PriroTec.Conductor.Dispatch.Discovery;

/// <summary>
/// Cursor modelleri: runner'in komutu (wsl) uzerinden <c>agent models</c>; ciktida her model
/// "id - etiket" satiridir, baslik ve ipucu satirlari atlanir.
/// </summary>
public sealed partial class CursorModelDiscoveryProvider(IProcessRunner processes, IOptions<ConductorOptions> options)
    : IModelDiscoveryProvider
{
    public string Runner => Profiles.ExecutionProfileVocabulary.Cursor;

    /// <summary>
    /// Reported as authoritative, so callers may treat models missing from this list as gone.
    /// </summary>
    public bool SourceAuthoritative => true;

    public async Task<DiscoveryOutcome> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        var cursor = options.Value.Cursor;
        var result = await processes.RunAsync(cursor.Command, WslBridge.BashLc(cursor.AgentPath + " models"),
            cancellationToken: cancellationToken);
        if (!result.Success)
            return DiscoveryOutcome.Unmeasured(
                $"cursor agent models cikis kodu {result.ExitCode}: {(string.IsNullOrWhiteSpace(result.Stderr) ? result.Stdout : result.Stderr).Trim()}", []);
        return DiscoveryOutcome.Measured(Parse(result.Stdout));
    }

    /// <summary>"id - etiket" satirlarini modele cevirir.</summary>
    public static IReadOnlyList<DiscoveredModel> Parse(string stdout) =>
        [.. (stdout ?? "").Split('\n').Select(l => ModelLine().Match(l.Trim()))
            .Where(m => m.Success)
            .Select(m => new DiscoveredModel(m.Groups[1].Value, m.Groups[2].Value.Trim(), "discovered", [], []))];

    /// <summary>
    /// The id is one run of non-space characters, then a literal " - ", then the label; for example
    /// "auto - Auto (current)" gives id "auto" and label "Auto (current)", while trimming first
    /// strips a trailing "\r".
    /// </summary>
    [GeneratedRegex(@"^(\S+) - (.+)$")]
    private static partial Regex ModelLine();
}
