namespace PriroTec.Conductor.Sandbox;

/// <summary>Kit store'un kök dizini; digest başına kit klasörlerini ve 'current.json' pointer'ını tutar.</summary>
public sealed record AgentRuntimeKitRoot(string Path)
{
    public const string DirName = "agent-runtime-kit";
    /// <summary>'current.json' pointer'ının tam yolu.</summary>
    public string CurrentManifest => System.IO.Path.Combine(Path, "current.json");

    /// <summary>Digest'e ait kit klasörünün yolu.</summary>
    public string KitDir(string digest) => System.IO.Path.Combine(Path, AgentRuntimeKit.DigestHex(digest));
}

/// <summary>Kit içindeki tek bir dosya yolu + o dosyanın sha256'sı.</summary>
public sealed record AgentRuntimeKitFile(string Path, string Sha256);

/// <summary>Çıkarılmış kitin manifesti: imaj bilgileri + dosya hash listesi.</summary>
public sealed record AgentRuntimeKitManifest(
    string Image, string PinnedRef, string Digest, string ImageId,
    DateTimeOffset ExtractedAtUtc, IReadOnlyList<AgentRuntimeKitFile> Files);

/// <summary>Kit edinme sonucu: manifest, kit dizini, önceki digest, opsiyonel uyarı ve çıkarmanın yapılıp yapılmadığı.</summary>
public sealed record AgentRuntimeKitAcquisition(
    AgentRuntimeKitManifest Kit, string KitDir, string PreviousDigest, string? Warning, bool Extracted)
{
    public bool Updated => PreviousDigest != Kit.Digest;
    public AgentRuntimeKitPullFailure? PullFailure { get; init; }
}
