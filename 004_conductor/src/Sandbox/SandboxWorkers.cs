using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Sandbox;

/// <summary>
/// Sandbox arka plan islerinin ortak degerleri.
/// </summary>
public static class SandboxWorkers
{
    /// <summary>Arka plan islerinin ilk turundan once beklenen sure.</summary>
    public static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);
}

/// <summary>
/// Bitmis is kayitlarindan <see cref="ConductorOptions.Sandbox"/>'in RetentionDays
/// degerinden eski olanlari her gun siler.
/// </summary>
public sealed class SandboxJobRetentionWorker(
    ISandboxJobStore store,
    IOptions<ConductorOptions> options,
    TimeProvider clock,
    ILogger<SandboxJobRetentionWorker> logger) : BackgroundService
{
    /// <summary>Kosumlar arasi aralik.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromDays(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(SandboxWorkers.StartupDelay, stoppingToken);
        using var timer = new PeriodicTimer(Interval);
        do
        {
            try
            {
                var retentionDays = Math.Max(1, options.Value.Sandbox.RetentionDays);
                var cutoff = clock.GetUtcNow() - TimeSpan.FromDays(retentionDays);
                var deleted = store.Prune(cutoff);
                logger.LogInformation(
                    "Sandbox is retention ({Days} gun, sinir {Cutoff:o}): {Deleted} bitmis is silindi.",
                    retentionDays,
                    cutoff,
                    deleted);
            }
            catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
            {
                logger.LogError(ex, "Sandbox is retention kosumu dustu; sonraki kosumda yeniden denenecek.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}

/// <summary>
/// Sandbox kitini periyodik olarak edinir/tazeler ve eski kitleri budar.
/// Tazeleme <see cref="ConductorOptions.Sandbox"/>'in KitRefreshHours araligiyla kosar;
/// dogrulanamayan ardisik turlarda bekleme <see cref="RetryBase"/>'den baslayip
/// en fazla bu araliga kadar ussal buyur. Bayrak kapaliyken tur kosmaz.
/// </summary>
public sealed class SandboxKitWorker(
    AgentRuntimeKitService kit,
    SandboxJobService jobs,
    SandboxSettings sandbox,
    IOptions<ConductorOptions> options,
    ILogger<SandboxKitWorker> logger,
    TimeProvider? clock = null) : BackgroundService
{
    /// <summary>Edinim basarisiz olunca ilk geri cekilme; ustune ussal cikar.</summary>
    public static readonly TimeSpan RetryBase = TimeSpan.FromMinutes(5);

    private readonly TimeProvider time = clock ?? TimeProvider.System;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(SandboxWorkers.StartupDelay, time, stoppingToken);
        var interval = TimeSpan.FromHours(Math.Max(1, options.Value.Sandbox.KitRefreshHours));
        var failures = 0;
        do
        {
            // Bayrak kapaliyken ne edinim ne de budama kosar.
            if (!MayAcquire())
            {
                failures = 0;
                await Task.Delay(RetryBase, time, stoppingToken);
                continue;
            }

            // Turdan onceki kontrol damgasi; bekleme sirasinda baska bir
            // dogrulama olup olmadigini anlamak icin saklanir.
            var checkedBefore = kit.LastCheckedAt;
            var verified = await RefreshAsync(stoppingToken);
            failures = verified ? 0 : failures + 1;
            var wait = NextDelay(failures, interval);
            if (failures > 0)
            {
                logger.LogInformation(
                    "Sandbox kit tazeligi dogrulanamadi ({Failures}. ardisik); sonraki deneme {Delay} sonra.",
                    failures, wait);
            }

            await Task.Delay(wait, time, stoppingToken);

            // Bekleme sirasinda damga baska bir yoldan ilerlediyse sayac
            // sifirlanir (bkz. FailuresAfterWait).
            failures = FailuresAfterWait(failures, checkedBefore, kit.LastCheckedAt);
        }
        while (!stoppingToken.IsCancellationRequested);
    }

    /// <summary>
    /// Sandbox ayarini okur; ayar okunamazsa tur <b>kosmaz</b> ve
    /// <see cref="RetryBase"/> sonra yeniden denenir.
    /// </summary>
    private bool MayAcquire()
    {
        try
        {
            return sandbox.Read().Enabled;
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            logger.LogWarning(ex, "Sandbox ayari okunamadi; kit turu kosmadi, {Delay} sonra yeniden okunacak.", RetryBase);
            return false;
        }
    }

    /// <summary>
    /// Basarisizlik varken kontrol damgasi turun basinda okunan damgadan farkli bir
    /// degere ilerlediyse (baska bir yoldan dogrulama olduysa) sayac sifirlanir;
    /// aksi halde sayac oldugu gibi kalir.
    /// </summary>
    public static int FailuresAfterWait(
        int failures,
        DateTimeOffset? checkedBefore,
        DateTimeOffset? checkedNow)
    {
        return failures > 0 && checkedNow is not null && checkedNow != checkedBefore
            ? 0
            : failures;
    }

    /// <summary>
    /// <paramref name="failures"/> ardisik basarisizliktan sonraki bekleme:
    /// basarisizlik yoksa aralik; varsa <see cref="RetryBase"/>'den baslayip her
    /// basarisizlikta ikiye katlanan ve araligi asmayan sure.
    /// </summary>
    public static TimeSpan NextDelay(int failures, TimeSpan interval)
    {
        if (failures <= 0)
        {
            return interval;
        }

        var delay = RetryBase;
        for (var step = 1; step < failures && delay < interval; step++)
        {
            delay += delay;
        }

        return delay < interval ? delay : interval;
    }

    /// <summary>
    /// Tek tur: kit edinimi, ardindan (edinim basarisiz olsa bile) eski kit budamasi.
    /// <c>true</c> yalniz edinim uyarisiz tamamlandiysa doner.
    /// </summary>
    public async Task<bool> RefreshAsync(CancellationToken ct)
    {
        var verified = false;
        try
        {
            var acquisition = await kit.AcquireAsync("arka-plan-turu", ct);
            verified = acquisition.Warning is null;
            logger.LogInformation(
                "Sandbox kit edinimi: {Pin} ({State}){Warning}",
                acquisition.Kit.PinnedRef,
                acquisition.Updated ? "yeni yayin" : "degismedi",
                acquisition.Warning is null ? "" : " -- " + acquisition.Warning);
        }
        catch (ConductorException ex)
        {
            logger.LogWarning(
                "Sandbox kit edinimi yapilamadi ({Code}): {Message}. Gecerli kit degismedi.",
                ex.Code,
                ex.Message);
        }

        await PruneAsync(ct);
        return verified;
    }

    /// <summary>
    /// Eski kit klasorlerini temizler — canli is varsa hicbirine dokunmaz;
    /// sonraki turda tekrar denenir.
    /// </summary>
    private async Task PruneAsync(CancellationToken ct)
    {
        if (jobs.LiveCount > 0)
        {
            logger.LogInformation(
                "Sandbox kit budamasi atlandi: {Count} is kosuyor; sonraki turda.",
                jobs.LiveCount);
            return;
        }

        try
        {
            var removed = await kit.PruneStaleKitsAsync(ct);
            if (removed.Count > 0)
            {
                logger.LogInformation("Sandbox kit budamasi: {Removed} silindi.", string.Join(", ", removed));
            }
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            logger.LogError(ex, "Sandbox kit budamasi dustu; sonraki turda yeniden denenecek.");
        }
    }
}

/// <summary>
/// Acilista yarida kalmis islerin kapsayicilarini temizler. Acilisi
/// durdurmasin diye <see cref="BackgroundService"/> olarak, bir yield ile
/// acilis baglaminin disinda kosar.
/// </summary>
public sealed class SandboxOrphanContainerSweep(
    SandboxJobService jobs,
    ILogger<SandboxOrphanContainerSweep> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();
        try
        {
            await jobs.SweepInterruptedContainersAsync(stoppingToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Temizlik sonraki acilista yeniden denenir; hata gunluge yazilir.
            logger.LogError(ex, "Sandbox acilis container supurmesi dustu; sonraki acilista yeniden denenecek.");
        }
    }
}

/// <summary>
/// Kit edinimini elle tazeletme ucu (POST <see cref="RefreshPattern"/>).
/// </summary>
public static class SandboxKitEndpoints
{
    /// <summary>Elle tazeleme yolu; bayrak kapaliysa reddedilir.</summary>
    public const string RefreshPattern = "/sandbox/kit/refresh";

    public static async Task<Microsoft.AspNetCore.Http.IResult> PostRefresh(
        AgentRuntimeKitService kit,
        SandboxSettings sandbox,
        CancellationToken ct)
    {
        sandbox.RequireEnabled();
        var acquisition = await kit.AcquireAsync("operator", ct);
        return Microsoft.AspNetCore.Http.Results.Ok(AgentRuntimeKitRefreshResult.Of(acquisition, kit.LastCheckedAt));
    }
}
