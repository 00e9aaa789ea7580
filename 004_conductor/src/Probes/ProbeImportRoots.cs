using System.IO;

using PriroTec.Conductor.Configuration;
using PriroTec.ProbeSuite;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// The directories the importer will read <c>*.ptce.json</c> from — set deliberately, because
/// an imported file is what decides which rung becomes the remembered best for a model,
/// so the endpoint must not accept input from anywhere it chooses.
/// </summary>
public sealed class ProbeImportRoots
{
    public static readonly string FirstSettingEnvName = ConductorConfigProblem.EnvNameOf("Conductor:Probes:ImportRoots:0");

    public ProbeImportRoots(IReadOnlyList<string> roots, string? settingFile = null)
    {
        Roots = [.. roots.Select(Path.GetFullPath)];
        SettingFile = string.IsNullOrWhiteSpace(settingFile)
                    ? null
                    : Path.GetFullPath(settingFile);
    }

    public IReadOnlyList<string> Roots { get; }
    public string? SettingFile { get; }

    public bool Contains(string path) => ProbeDiskReads.IsUnderAny(path, Roots);

    /// <summary>For the rejection message — lists where imports are allowed.</summary>
    public string Describe() => string.Join(" | ", Roots);

    public string DescribeSettingFile() => SettingFile ?? "Conductor:Probes:ImportRoots";

    /// <summary>
    /// Default roots are the output root and, inside the repo, the probe-suite and the
    /// service data directories. Extra roots are added to them, then every root is
    /// normalised and duplicates are dropped.
    /// </summary>
    public static ProbeImportRoots For(
        ProbeOutputRoot outputRoot,
        IReadOnlyList<string> extraRoots,
        string? settingFile = null)
    {
        var all = new List<string> { outputRoot.Root };
        var repo = ProbePaths.FindRepoRoot();
        if (repo is not null)
        {
            all.Add(Path.Combine(repo, "client", "conductor", "probe-suite"));
            all.Add(Path.Combine(repo, "client", "conductor", "service", "data"));
        }
        all.AddRange(extraRoots);

        var comparer = OperatingSystem.IsWindows()
                     ? StringComparer.OrdinalIgnoreCase
                     : StringComparer.Ordinal;
        var normalised = all
            .Select(r => Path.TrimEndingDirectorySeparator(Path.GetFullPath(r)))
            .Distinct(comparer)
            .ToList();

        return new ProbeImportRoots(normalised, settingFile);
    }
}
