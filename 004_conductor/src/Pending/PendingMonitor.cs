/*
 * Runs one pending-items poll on request; concurrent PollAsync callers share a single run through
 * the SingleFlight field, and DrainAsync waits on that same field. A run stops at the first failed
 * check and returns its reason: tray listener, notify mode, quiet hours, then registered roots.
 * Otherwise it reads every project, writes detected keys to the seen store, logs partial coverage
 * and publishes any notice to the hub.
 */
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Pending;

/// <summary>Bekleyenler yoklama turu — kayitli proje koklerini <see cref="PendingService"/> ile okur ve yeni kalemler icin tepsiye bildirim yayinlar.
/// Es zamanli istekler <see cref="SingleFlight{T}"/> ile ayni tura katilir.</summary>
public sealed class PendingMonitor : IShutdownDrain
{
    private readonly SingleFlight<PendingPollResult> flight = new();
    private readonly IServiceScopeFactory scopes;
    private readonly IMachineSettingsStore machine;
    private readonly IProjectRootStore roots;
    private readonly IPendingSeenStore seen;
    private readonly PendingNoticeHub hub;
    private readonly TimeProvider time;
    private readonly IHostApplicationLifetime lifetime;
    private readonly ILogger<PendingMonitor> logger;

    public PendingMonitor(
        IServiceScopeFactory scopes,
        IMachineSettingsStore machine,
        IProjectRootStore roots,
        IPendingSeenStore seen,
        PendingNoticeHub hub,
        TimeProvider time,
        IHostApplicationLifetime lifetime,
        ILogger<PendingMonitor> logger)
    {
        this.scopes = scopes;
        this.machine = machine;
        this.roots = roots;
        this.seen = seen;
        this.hub = hub;
        this.time = time;
        this.lifetime = lifetime;
        this.logger = logger;
    }

    /// <summary>Yeni tur baslatir ya da calisan tura katilir.</summary>
    public Task<PendingPollResult> PollAsync(CancellationToken ct) => flight.JoinOrStart(RunAsync, ct);

    public Task DrainAsync(CancellationToken cancellationToken) => flight.DrainAsync(cancellationToken);

    /// <summary>
    /// Takes no token of its own, so reads below use the application stopping token rather than the
    /// one given to PollAsync; Task.Yield makes the checks run as a continuation, not synchronously
    /// inside JoinOrStart.
    /// </summary>
    private async Task<PendingPollResult> RunAsync()
    {
        // Dinleyen tepsi yoksa tur atlanir.
        await Task.Yield();
        if (!hub.HasListener)
            return PendingPollResult.Skip("tepsi dinlemiyor");

        var settings = PendingNotifySettings.Read(machine);
        if (settings.Mode == "off")
            return PendingPollResult.Skip("bildirim kapali");
        // Quiet hours are tested against local wall-clock time from the injected TimeProvider,
        // while seen timestamps below use UTC.
        if (settings.Quiet is { } quiet && quiet.Contains(TimeOnly.FromDateTime(time.GetLocalNow().DateTime)))
            return PendingPollResult.Skip($"sessiz saat {quiet}");

        var projects = roots.List().Select(r => r.Project).ToList();
        if (projects.Count == 0)
            return PendingPollResult.Skip("kayitli proje koku yok");

        var stopping = lifetime.ApplicationStopping;
        var views = new List<PendingView>();
        // A fresh scope per run resolves PendingService and disposes it after all reads; projects
        // are read one after another in root order.
        using (var scope = scopes.CreateScope())
        {
            var service = scope.ServiceProvider.GetRequiredService<PendingService>();
            foreach (var project in projects)
                views.Add(await service.ReadAsync(project, stopping));
        }

        // Detection compares against the seen keys from before this run; its updates are then
        // written back, all stamped with one UTC instant.
        var detection = PendingNoticeDetector.Detect(views, seen.Keys, settings);
        var now = time.GetUtcNow();
        foreach (var update in detection.Updates)
            seen.Replace(update.Project, update.Kind, update.Keys, now);

        // Any view whose coverage is not exactly complete is logged with the kinds of its sources
        // that were not read.
        foreach (var unread in views.Where(v => v.Coverage != "complete"))
            logger.LogInformation(
                "Bekleyenler yoklamasi {Project}: kapsama {Coverage}, okunamayan {Unread}",
                unread.Project,
                unread.Coverage,
                string.Join(", ", unread.Sources.Where(s => !s.Read).Select(s => s.Kind)));

        var notice = detection.Notice;
        if (notice is not null)
        {
            logger.LogInformation(
                "Bekleyenler bildirimi: {Key} ({New} yeni, {Pending} bekleyen)",
                notice.Lead.Key,
                notice.NewCount,
                notice.PendingCount);
            hub.Publish(notice);
        }

        // A null skip reason marks a finished run; the notice stays null when detection found
        // nothing to announce.
        return new PendingPollResult(null, views, detection.Notice);
    }
}
