namespace PriroTec.Conductor.Desktop;

// Guncelleme kaynagi: denetim, indirme ve cikista kurulum.
internal interface IUpdateClient
{
    Task<UpdateOffer?> CheckAsync(CancellationToken cancellation);

    Task DownloadAsync(UpdateOffer offer, Action<int> progress, CancellationToken cancellation);

    void ApplyOnExit(UpdateOffer offer, string[] restartArgs);
}
