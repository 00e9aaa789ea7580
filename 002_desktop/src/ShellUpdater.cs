/*
 * Decides once, at construction, whether updating is possible, and holds either an update client
 * or the reason it is off. CheckAsync turns the client's answer into an UpdateCheck outcome.
 * ApplyAsync downloads an offered package, stops the host, releases the lock and schedules
 * installation for process exit. VelopackUpdateClient is the default client; its offers carry the
 * library's UpdateInfo in Source, which it casts back when downloading and applying.
 */
namespace PriroTec.Conductor.Desktop;

using PriroTec.Conductor.Hosting;
using Velopack;

/// <summary>
/// Source is opaque here; only the client that produced the offer interprets it.
/// </summary>
internal sealed record UpdateOffer(string Version, object Source);

internal sealed record UpdateCheck(UpdateOutcome Outcome, string? Detail = null, UpdateOffer? Offer = null);

// Kabugun guncelleme denetimi ve uygulamasi.
internal sealed class ShellUpdater
{
    public const string FeedUrlKey = "Conductor:Update:FeedUrl";

    // Istemci `null` iken guncelleme kapalidir; nedeni disabledReason'dadir.
    private readonly IUpdateClient? client;
    private readonly string? disabledReason;

    private ShellUpdater(IUpdateClient? client, string? disabledReason)
    {
        this.client = client;
        this.disabledReason = disabledReason;
    }

    public bool Enabled => client is not null;

    // Istemci yalnizca kurulum guncellemeye izin veriyorsa
    // (`install.UpdateUnavailableReason == null`) kurulur.
    public static ShellUpdater Create(ConductorInstallLayout install, string? feedUrl, Func<string, IUpdateClient>? createClient = null) =>
        install.UpdateUnavailableReason is null
            ? Create(packaged: true, feedUrl, createClient)
            : new ShellUpdater(null, install.UpdateUnavailableReason);

    // Paketli degilse ya da feed yoksa/gecersizse denetim kapali kalir.
    public static ShellUpdater Create(bool packaged, string? feedUrl, Func<string, IUpdateClient>? createClient = null)
    {
        if (!packaged)
            return new ShellUpdater(null, "Paketli kurulum degil (dev calistirmasi): guncelleme kontrolu kapali.");

        if (string.IsNullOrWhiteSpace(feedUrl))
            return new ShellUpdater(null, $"Guncelleme adresi ayarli degil ({FeedUrlKey}): guncelleme kontrolu kapali.");

        if (!IsValidFeed(feedUrl))
            return new ShellUpdater(null, $"Guncelleme adresi gecersiz ({FeedUrlKey}='{feedUrl}'): http(s) adresi ya da mutlak dizin bekleniyor.");

        createClient ??= url => new VelopackUpdateClient(url);
        return new ShellUpdater(createClient(feedUrl), null);
    }

    public async Task<UpdateCheck> CheckAsync(CancellationToken cancellation = default)
    {
        if (client is null)
            return new UpdateCheck(UpdateOutcome.Disabled, disabledReason, null);

        try
        {
            var offer = await client.CheckAsync(cancellation);
            return offer is null
                ? new UpdateCheck(UpdateOutcome.UpToDate)
                : new UpdateCheck(UpdateOutcome.Available, offer.Version, offer);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // Tip adi da eklenir: bazi istisnalarin mesaji tek basina bilgi vermez.
            return new UpdateCheck(UpdateOutcome.Failed, failure.GetType().Name + ": " + failure.Message);
        }
    }

    // Paket indirilir, host durdurulur, kilit birakilir; kurulum cikista yapilir.
    public async Task ApplyAsync(
        UpdateOffer offer,
        string[] restartArgs,
        Func<Task> stopHost,
        Action releaseLock,
        Action<int> progress,
        CancellationToken cancellation = default)
    {
        // On a disabled updater this throws, with the disable reason as the message.
        var active = client ?? throw new InvalidOperationException(disabledReason);
        // Download comes first. If it fails or is cancelled, the host has not been stopped and the
        // lock is still held.
        await active.DownloadAsync(offer, progress, cancellation);
        await stopHost();
        releaseLock();
        active.ApplyOnExit(offer, restartArgs);
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, an absolute http or https URI passes, and so does
    /// any rooted path such as a local directory feed.
    /// </summary>
    private static bool IsValidFeed(string feedUrl) =>
        Uri.TryCreate(feedUrl, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
        || Path.IsPathRooted(feedUrl);
}

// UpdateManager sarmali.
internal sealed class VelopackUpdateClient : IUpdateClient
{
    private readonly UpdateManager manager;

    public VelopackUpdateClient(string feedUrl) =>
        manager = new UpdateManager(feedUrl, null, null);

    public async Task<UpdateOffer?> CheckAsync(CancellationToken cancellation)
    {
        var update = await manager.CheckForUpdatesAsync();
        // A null result means there is no newer release. The whole UpdateInfo is kept as Source
        // for the later download and apply.
        return update is null ? null : new UpdateOffer(OfferVersion(update.TargetFullRelease.Version), update);
    }

    internal static string OfferVersion(SemanticVersion version) => version.ToString();

    public Task DownloadAsync(UpdateOffer offer, Action<int> progress, CancellationToken cancellation) =>
        manager.DownloadUpdatesAsync((UpdateInfo)offer.Source, progress, cancellation);

    /// <summary>
    /// Both casts require an offer from this client's CheckAsync; any other Source type throws
    /// InvalidCastException.
    /// </summary>
    public void ApplyOnExit(UpdateOffer offer, string[] restartArgs) =>
        manager.WaitExitThenApplyUpdates(((UpdateInfo)offer.Source).TargetFullRelease, silent: false, restart: true, restartArgs: restartArgs);
}
