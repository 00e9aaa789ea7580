using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.SessionCosts;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Settings.Paths;
using PriroTec.Conductor.Settings.Secrets;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Outbox gonderim dongusu: kapanan turlari (<see cref="TurnSummarySender"/>, <see cref="BuildSummarySender"/>)
/// ve olculmus oturum maliyetlerini (<see cref="SessionCostSender"/>) gateway'e gonderir.
/// Isin kendisi bu siniflarda; burasi sadece takvimi.
///
/// <para>Gateway koku ve PAT'i her taramada yeniden okunur; ayar degisince gonderim kendiliginden devam eder.</para></summary>
public sealed class TurnSummaryOutboxWorker : BackgroundService
{
    /// <summary>Tarama sikligi. Kapanan turun ozeti en gec bu aralikta gonderilir.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    private readonly TurnSummarySender sender;
    private readonly IOptions<ConductorOptions> options;
    private readonly ILogger<TurnSummaryOutboxWorker> logger;
    private readonly ConductorSecrets? secrets;
    private readonly ConductorSettings? settings;
    private readonly BuildSummarySender? buildSummaries;
    private readonly SessionCostSender? sessionCosts;

    // Acil mesajin yalniz DEGISTIGINDE basilmasi; her taramada ayni mesajla log yagdirmamak icin.
    private string? lastBlock;

    public TurnSummaryOutboxWorker(
        TurnSummarySender sender,
        IOptions<ConductorOptions> options,
        ILogger<TurnSummaryOutboxWorker> logger,
        ConductorSecrets? secrets = null,
        ConductorSettings? settings = null,
        BuildSummarySender? buildSummaries = null,
        SessionCostSender? sessionCosts = null)
    {
        this.sender = sender;
        this.options = options;
        this.logger = logger;
        this.secrets = secrets;
        this.settings = settings;
        this.buildSummaries = buildSummaries;
        this.sessionCosts = sessionCosts;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Acilista gecmis kapanmis turlari kuyruga toplar. Constructor yan etkisiz kalsin diye DB'ye burada dokunulur.
        var initial = sender.Outbox.EnqueueClosed(DateTimeOffset.UtcNow);
        if (initial.Enqueued > 0)
        {
            logger.LogInformation(
                "Tur ozeti geri yuklemesi: {Enqueued} kapali tur kuyruga alindi ({Keyless} tanesi KeyId'siz -- key_id bos gider, tool-call birlesimi kurulamaz). Kapali {Closed}, acik {Open}.",
                initial.Enqueued, initial.Keyless, initial.ClosedTurns, initial.OpenTurns);
        }

        using var timer = new PeriodicTimer(Interval);
        do
        {
            try
            {
                if (!GatewayReady()) continue;

                var sweep = await sender.SweepAsync(stoppingToken);
                if (sweep.Stopped != null) continue;

                var buildSweep = buildSummaries is null
                    ? null
                    : await buildSummaries.SweepAsync(stoppingToken);

                // Maliyet taramasi yalniz derleme ozeti taramasi durmadiysa kosar.
                if (buildSweep?.Stopped is null && sessionCosts is not null)
                    await sessionCosts.SweepAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Tur ozeti taramasi dustu; sonraki taramada tekrar denenecek.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    /// <summary>Gonderim kapısı: gateway koku + PAT hazirsa acik. Engel mesaji DEGISTIGINDE basilir; kok ve PAT
    /// her taramada yeniden okunur.</summary>
    private bool GatewayReady()
    {
        string? block = null;
        Exception? cause = null;
        try
        {
            var gw = options.Value.Gateway;
            var secret = secrets is null ? gw.Pat : secrets.Get(SecretKeys.GatewayPat);
            var resolvedApiBase = ConductorSettings.ApiBaseOf(settings, options.Value);
            block = resolvedApiBase is null || string.IsNullOrWhiteSpace(secret)
                ? $"gateway koku ({MachineSettingKeys.Home} > 'gateway.api.base') veya gateway " +
                  $"PAT'i ({SecretKeys.GatewayPat.Home}) bos"
                : null;
        }
        catch (ConductorException ex)
        {
            cause = ex;
            block = "gateway PAT'i secret deposundan okunamadi";
        }
        catch (System.Data.Common.DbException ex)
        {
            // Koku ayar deposunda (DB); okunamamasi kapali sayilir, tarama sessizce gecmez.
            cause = ex;
            block = "gateway koku ayar deposundan (DB) okunamadi";
        }

        if (block != lastBlock)
        {
            if (block is null)
                logger.LogInformation("Tur ozeti gonderimi ACIK: gateway yapilandirildi.");
            else if (cause is not null)
                logger.LogError(cause, "Tur ozeti gonderimi KAPALI: {Block}. Kapanan turlar kuyrukta birikir; engel kalkinca sonraki taramada gonderilir.", block);
            else
                logger.LogWarning("Tur ozeti gonderimi KAPALI: {Block}. Kapanan turlar kuyrukta birikir; engel kalkinca sonraki taramada gonderilir.", block);
            lastBlock = block;
        }

        return block is null;
    }
}
