using System.Text.Json.Serialization;
using PriroTec.Conductor.Dispatch.Paths;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// The step host names accepted in a dispatch manifest, mapped
/// case-insensitively to the typed <see cref="BuildStepHost"/>.
/// </summary>
public static class BuildStepHostNames
{
    public const string Windows = "windows";
    public const string Wsl = "wsl";

    internal static readonly IReadOnlyDictionary<string, BuildStepHost> All =
        new Dictionary<string, BuildStepHost>(StringComparer.OrdinalIgnoreCase)
        {
            [Windows] = BuildStepHost.Windows,
            [Wsl] = BuildStepHost.Wsl,
        };
}
