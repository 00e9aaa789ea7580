namespace PriroTec.Conductor.Settings.Secrets;

/// <summary>
/// Secret store'daki PAT parent haritasi: proje+rol bazli ve yalniz rol bazli parent PAT'ler
/// ile prepare lease omru. Anahtarlar case-insensitive tutulur.
/// </summary>
public sealed record SecretPatParents(
    int? PrepareLeaseLifetimeSeconds,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Projects)
{
    public static readonly SecretPatParents Empty = new(null, Dictionary());

    internal static Dictionary<string, IReadOnlyDictionary<string, string>> Dictionary()
        => new(StringComparer.OrdinalIgnoreCase);

    internal static Dictionary<string, string> RoleDictionary()
        => new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, string> Roles { get; init; } = RoleDictionary();
}
