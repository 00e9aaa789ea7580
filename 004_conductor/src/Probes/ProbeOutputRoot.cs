/*
 * Resolves the given root to an absolute path once, then builds output paths by joining leaf names
 * onto it.
 */
namespace PriroTec.Conductor.Probes;

/// <summary>Probe çıktılarının oluşturulduğu kök dizin.</summary>
public sealed class ProbeOutputRoot
{
    public const string DirName = "probe-out";

    public ProbeOutputRoot(string root) => Root = Path.GetFullPath(root);

    public string Root { get; }

    public string For(string leaf) => Path.Combine(Root, leaf);
}
