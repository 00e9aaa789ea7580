namespace PriroTec.Conductor.Dispatch;

/// <summary>profile-sync surumunun okunan degeri: <c>dotnet tool list --global</c> satirindan cikarilan surum + <c>Evidence</c> (okumanin kaniti ya da neden okunamadigi).</summary>
public sealed record ProfileSyncVersionReading(Version? Version, string Evidence);

/// <summary>
/// profile-sync surumunu okuyan tek yer. Sutun basliklari dile gore yerellestirildigi icin
/// baslik adlarina degil satir yapisina bakilir (bkz. <see cref="DotnetToolVersionReader.Parse"/>).
/// </summary>
public interface IProfileSyncVersionReader
{
    Task<ProfileSyncVersionReading> ReadAsync(CancellationToken cancellationToken = default);
}
