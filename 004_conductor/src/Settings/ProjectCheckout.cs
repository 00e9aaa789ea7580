namespace PriroTec.Conductor.Settings;

/// <summary>
/// Bir proje havuzunun sunucunun KENDI girdisiyle alinmis bir checkout'u — defteri
/// sunucu yazar. <see cref="ExpectedBranch"/> bilinmiyorsa null.
/// </summary>
public sealed record ProjectCheckout(string Project, string Path, System.DateTimeOffset AddedAt,
    string? ExpectedBranch = null);
