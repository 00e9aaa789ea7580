namespace PriroTec.Conductor.Dispatch;

/// <summary>Numstat'in bir satiri; ikili dosyada sayilar -1.</summary>
public sealed record FileChange(string Path, int Added, int Deleted)
{
    public bool IsBinary => Added < 0 || Deleted < 0;

    public int NetDeletions => Deleted - Added;
}
