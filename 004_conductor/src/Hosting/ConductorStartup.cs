/*
 * Performs Conductor's startup work. ResolveDataRoot picks the data directory from the configured
 * value or the local app-data default, rejects any location inside the install root, and creates
 * it. ResolveDataFile then places relative file settings under that root. Run attaches the process
 * lifetime log and calls each private step in a fixed order. Each step resolves its services from
 * the container, runs a migration or repair, and turns the report it gets back into log entries.
 * Secrets moved out of the .env file are also withdrawn from the process environment and from the
 * live options.
 */
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Probes;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Settings.Provisioning;
using PriroTec.Conductor.Settings.Secrets;

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Hosting;

/// <summary>Uygulamayi ayaga kaldiran acilis adimlarinin kendisi.</summary>
public static class ConductorStartup
{
    /// <summary>
    /// Folder name joined to the local app-data path when no data directory is configured; both
    /// error messages also show it as the suggested default.
    /// </summary>
    public const string DefaultDataDirName = "PriroTec.Conductor.Data";

    /// <summary>
    /// Conductor'un yazdigi veri bu koke iner. Kurulum koku guncellemede yenilenir,
    /// kaldirmada silinir; o yuzden kurulum kokunun altina dusen bir veri dizini ve
    /// dogrulanamayan bir kurulumdan varsayilan yol reddedilir
    /// (<see cref="ConductorInstallationException"/>).
    /// </summary>
    public static DataRootResolution ResolveDataRoot(
        string? configuredDataDir,
        string contentRootPath,
        ConductorInstallLayout install,
        string localAppDataPath)
    {
        // Arms are tried in order. A null setting from an unrecognized install throws before any
        // default is used; any other null gives the app-data default. Empty or whitespace settings
        // fall back to the content root itself. Rooted paths are kept, and relative ones are
        // joined to the content root, so "data" under content root C:\app becomes C:\app\data.
        // Only the null case is tagged Default.
        DataRootResolution resolution = configuredDataDir switch
        {
            null when install.Kind == InstallKind.UnrecognizedLayout => throw new ConductorInstallationException(
                "install.layout.unrecognized",
                $"Conductor kurulum dizininden ({install.Root}) calisiyor ama kurulum dogrulanamadi: " +
                $"{install.Evidence}. Veri dizini kurulum dizinine yazilmaz. Uygulamayi yeniden " +
                $"kurun ya da --Conductor:DataDir ile kurulum disinda bir dizin verin " +
                $"(varsayilan: {Path.Combine(localAppDataPath, DefaultDataDirName)})."),
            null => new(Path.Combine(localAppDataPath, DefaultDataDirName), DataRootSource.Default),
            { Length: 0 } or { } when string.IsNullOrWhiteSpace(configuredDataDir) =>
                new(contentRootPath, DataRootSource.Configured),
            { } d when Path.IsPathRooted(d) => new(d, DataRootSource.Configured),
            { } d => new(Path.Combine(contentRootPath, d), DataRootSource.Configured),
        };

        // This check runs on whichever path the switch chose, including explicit rooted paths and
        // the empty-setting fallback to the content root.
        if (install.Contains(resolution.Path))
        {
            throw new ConductorInstallationException(
                "install.data.inside.root",
                $"Veri dizini kurulum kokunun altinda: {Path.GetFullPath(resolution.Path)} " +
                $"(kok {install.Root}). Kurulum koku guncellemede yenilenir, kaldirmada silinir; " +
                $"veri oraya yazilmaz. --Conductor:DataDir'i kurulum disinda bir dizine verin ya " +
                $"da kaldirin; uygulamayi kisayoldan yeniden acin (varsayilan: " +
                $"{Path.Combine(localAppDataPath, DefaultDataDirName)}).");
        }

        // The directory is created only after both checks pass, so a rejected path is never
        // created; CreateDirectory does nothing if the directory already exists.
        Directory.CreateDirectory(resolution.Path);
        return resolution;
    }

    /// <summary>
    /// Rooted settings are used as given; relative ones land under the data root, e.g. "app.json"
    /// with root D:\data becomes D:\data\app.json.
    /// </summary>
    public static string ResolveDataFile(string dataRoot, string configured)
        => Path.IsPathRooted(configured) ? configured : Path.Combine(dataRoot, configured);

    /// <summary>
    /// DI kurulduktan sonra acilis adimlarini sirayla calistirir.
    /// </summary>
    /// <remarks>
    /// Surec omru kaydi ilk adimda baglanir ve donen nesneyle cagirana birakilir.
    /// </remarks>
    public static IDisposable Run(
        WebApplication app,
        ConductorOptions options,
        string dataRoot,
        IConfiguration configuration,
        string configSources,
        EnvFileResult envFile)
    {
        // Attached before any other step, so it is already in place while they run; the returned
        // handle goes back to the caller, who owns its disposal.
        var processLog = ProcessLifetimeLog.Attach(
            app.Services.GetRequiredService<IHostApplicationLifetime>(),
            dataRoot,
            app.Logger);

        // The steps run one after another on the calling thread; each starts only after the
        // previous one has returned.
        LogConfigSources(app, configSources, envFile);
        BootstrapDatabase(app);
        ResolveOrphanedRuns(app);
        ReconcileCampaigns(app);
        MigrateJsonStores(app, options, dataRoot, configuration);
        MigrateSecrets(app, options, dataRoot, envFile);
        MigrateLocalCatalogCandidates(app);
        SeedProbeFixtures(app);

        return processLog;
    }

    /// <summary>
    /// Olcum fiksturlerini paket dizininden tohumlar; dikkat isteyen sonuc uyari
    /// olarak loglanir.
    /// </summary>
    private static void SeedProbeFixtures(WebApplication app)
    {
        // Fixtures come from the default package directory, and progress is recorded in the shared
        // migration ledger.
        var step = ProbeFixtureSeeding.Run(
            app.Services.GetRequiredService<IProbeFixtureStore>(),
            app.Services.GetRequiredService<IStoreMigrationLedger>(),
            ProbeFixturePackage.DefaultDir);
        // A result needing attention logs a warning, a result that only carries detail logs at
        // information, and a result with neither logs nothing.
        if (step.NeedsAttention)
            app.Logger.LogWarning("Olcum fikstur tohumlamasi {Status}: {Detail}", step.Status, step.Detail);
        else if (step.Detail is not null)
            app.Logger.LogInformation("Olcum fikstur tohumlamasi {Status}: {Detail}", step.Status, step.Detail);
    }

    /// <summary>
    /// Yonetilen-yerel model adaylarini register'dan ayri aday deposuna tasir.
    /// </summary>
    private static void MigrateLocalCatalogCandidates(WebApplication app)
    {
        // Candidates are read from the register store and written to the candidate store, using
        // the same ledger as the other migration steps.
        var step = LocalCatalogCandidateMigration.Run(
            app.Services.GetRequiredService<IProbeRegisterStore>(),
            app.Services.GetRequiredService<Dispatch.Local.ILocalModelCandidateStore>(),
            app.Services.GetRequiredService<IStoreMigrationLedger>());
        if (step.NeedsAttention)
            app.Logger.LogWarning("Local katalog aday gecisi {Status}: {Detail}", step.Status, step.Detail);
        else if (step.Detail is not null)
            app.Logger.LogInformation("Local katalog aday gecisi {Status}: {Detail}", step.Status, step.Detail);
    }

    /// <summary>
    /// Runs the secret migration and the coordinator PAT retirement against one store and ledger,
    /// logs each step, and withdraws whatever each step removed from the .env.
    /// </summary>
    private static void MigrateSecrets(
        WebApplication app, ConductorOptions options, string dataRoot, EnvFileResult envFile)
    {
        var store = app.Services.GetRequiredService<ISecretStore>();
        var ledger = app.Services.GetRequiredService<IStoreMigrationLedger>();

        // The PAT parents setting is resolved against the data root like other data files; the
        // .env path comes from the loaded env file result.
        var patSteps = SecretStoreMigration.Run(
            store,
            ledger,
            ResolveDataFile(dataRoot, options.PatParentsFile),
            envFile.Path);

        // Koordinator PAT'inin emekliye ayrilmasi da bir gocu adimidir; gerceklestiginde
        // operator gorsun diye uyari olarak loglanir.
        var steps = patSteps.Append(CoordinatorPatRetirement.Run(
            store, ledger, app.Services.GetRequiredService<ICredentialSlotStore>())).ToList();

        foreach (var step in steps)
        {
            // A warning goes to any step needing attention and to a migrated coordinator
            // retirement. Other migrated steps log at information, and remaining statuses log
            // nothing.
            if (step.NeedsAttention || (step.Step == "coordinator-pat-retirement"
                && step.Status == "migrated"))
                app.Logger.LogWarning("Secret tasimasi {Step}: {Status} -- {Detail}",
                    step.Step, step.Status, step.Detail);
            else if (step.Status == "migrated")
                app.Logger.LogInformation("Secret tasimasi {Step}: {Detail}", step.Step, step.Detail);

            // Called for every step whatever its status, so keys a step removed are withdrawn even
            // when nothing was logged for it.
            WithdrawRemovedKeys(options, envFile, step.Removed);
        }
    }

    /// <summary>
    /// Depoya tasinip .env'den kaldirilan anahtarlari surec ortamindan geri ceker:
    /// .env'in uyguladigi deger onceki haline doner, secenekler de buna gore guncellenir.
    /// </summary>
    internal static void WithdrawRemovedKeys(
        ConductorOptions options, EnvFileResult envFile, IReadOnlyList<SecretKey> removed)
    {
        foreach (var key in removed)
        {
            // Matches the environment name case-insensitively; if several applied entries share a
            // name, the first one wins.
            var applied = envFile.Applied.FirstOrDefault(entry =>
                string.Equals(entry.Key, key.EnvName, StringComparison.OrdinalIgnoreCase));
            // No match yields a default entry whose Key is null. That means the .env never set
            // this key, so there is nothing to undo.
            if (applied.Key is null)
                continue;

            // Restores the value seen before the .env was applied; a null Previous removes the
            // variable from the process environment.
            Environment.SetEnvironmentVariable(applied.Key, applied.Previous);
            // Only these two keys are mirrored into options; any other removed key is withdrawn
            // from the environment alone.
            if (key == SecretKeys.GatewayPat)
                options.Gateway.Pat = applied.Previous;
            else if (key == SecretKeys.AnthropicApiKey)
                options.Discovery.AnthropicApiKey = applied.Previous;
        }
    }

    private static void LogConfigSources(WebApplication app, string configSources, EnvFileResult envFile)
    {
        app.Logger.LogInformation("{ConfigSources}", configSources);

        // Logged only when the .env was copied from an older location into the data directory.
        if (envFile.CopiedFrom is not null)
            app.Logger.LogInformation(
                ".env eski konumdan veri dizinine kopyalandi: {From} -> {To}",
                envFile.CopiedFrom, envFile.Path);

        foreach (var warning in envFile.Warnings())
            app.Logger.LogWarning("{EnvFileWarning}", warning);
    }

    private static void BootstrapDatabase(WebApplication app)
    {
        var report = app.Services.GetRequiredService<ConductorDbBootstrapper>().Initialize();
        // An unapplied migration logs the collision count and each collision's detail, joined by "
        // | ". An applied one logs only if it changed rows, so a start with nothing to migrate
        // stays silent.
        if (!report.Applied)
            app.Logger.LogWarning(
                "Eksen kimligi gocu UYGULANMADI -- {Count} carpisma: {Detail}. Register "
                + "eski adlarla calismaya devam ediyor (guvenli, ama karisik). Cakisan "
                + "satirlari elle cozup servisi yeniden baslatin.",
                report.Collisions.Count,
                string.Join(" | ", report.Collisions.Select(c => c.Detail)));
        else if (report.ChangedAnything)
            app.Logger.LogInformation(
                "Eksen kimligi gocu uygulandi: {Register} register satiri, {Runs} kosum "
                + "kaydi kanonik ada gecti.",
                report.RegisterRowsMigrated, report.RunRowsMigrated);
    }

    private static void ResolveOrphanedRuns(WebApplication app)
    {
        // The current UTC time is passed in as the reference time. Every returned record's Id is
        // listed in the warning.
        var resolved = ProbeRunReconciler.ResolveOrphans(
            app.Services.GetRequiredService<IProbeRunStore>(),
            DateTimeOffset.UtcNow);
        if (resolved.Count > 0)
            app.Logger.LogWarning(
                "Asili probe kosumu cozuldu: {Count} kayit terkedilmis olarak kapatildi ({Ids}). "
                + "Onceki surec bu kosumlari bitiremeden sona ermis. Sebep kayittan okunamaz -- "
                + "ProcessLifetimeLog'a bakin.",
                resolved.Count, string.Join(", ", resolved.Select(r => r.Id)));
    }

    private static void ReconcileCampaigns(WebApplication app)
    {
        var store = app.Services.GetRequiredService<IProbeCampaignStore>();

        // Onceki surecte bitmemis kampanyalar 'interrupted' olarak isaretlenir;
        // devam ettirmek operatore kalir.
        var resolved = store.ListNonTerminal();
        // Each campaign gets the interrupted reason and status and a fresh UpdatedAt, and is
        // written back with Upsert; none is restarted.
        foreach (var campaign in resolved)
            store.Upsert(campaign.WithReason(CampaignBoundaryRecovery.Interrupted) with
            {
                Status = CampaignStatus.Interrupted,
                UpdatedAt = DateTimeOffset.UtcNow,
            });

        if (resolved.Count > 0)
            app.Logger.LogWarning(
                "Yarim kalan kampanya cozuldu: {Count} kayit 'interrupted' olarak isaretlendi "
                + "({Ids}). Devam OTOMATIK DEGIL -- operator baslatir.",
                resolved.Count, string.Join(", ", resolved.Select(c => c.Id)));

        // Programi bitmis ama yanlislikla 'interrupted'a dusurulmus kampanyalar
        // yayim kapisina geri alinir.
        var recovered = store.ListRecent(int.MaxValue)
            .Select(c => CampaignBoundaryRecovery.Recover(c, DateTimeOffset.UtcNow))
            .OfType<ProbeCampaignRecord>()
            .ToList();
        // int.MaxValue makes the scan cover every stored campaign. Recover returns null for those
        // it leaves alone, and OfType drops them. Because this scan runs after the interruption
        // pass, campaigns just marked interrupted are checked too.
        foreach (var campaign in recovered)
            store.Upsert(campaign);

        if (recovered.Count > 0)
            app.Logger.LogWarning(
                "Yanlislikla dusurulmus kampanya kurtarildi: {Count} kayit yayim kapisina "
                + "geri kondu ({Ids}). Programlari BITMISTI -- yarim kalmis is degillerdi.",
                recovered.Count, string.Join(", ", recovered.Select(c => c.Id)));
    }

    /// <summary>
    /// Moves the JSON stores and operator settings into the database through one migrator, logs
    /// each step, then warns about retired configuration keys on every start.
    /// </summary>
    private static void MigrateJsonStores(
        WebApplication app, ConductorOptions options, string dataRoot, IConfiguration configuration)
    {
        // Local helper so every file setting in this method resolves against the same data root.
        string Resolve(string configured) => ResolveDataFile(dataRoot, configured);

        var connections = app.Services.GetRequiredService<IDbConnectionFactory>();
        var migrator = new JsonToSqliteMigrator(connections);
        // The app paths and model config files go through this migrator, which is reused for the
        // operator settings below.
        var report = migrator.Migrate(
            Resolve(options.AppPathsFile),
            Resolve(options.ModelConfigFile));

        // Only Migrated and Ignored steps from this report are logged; other statuses produce no
        // entry.
        foreach (var step in report.Steps.Where(s => s.Status == MigrationStatus.Migrated))
            app.Logger.LogInformation(
                "JSON->DB migration: {Store} -> {Count} kayit DB'ye tasindi, yedek: {Backup}",
                step.Store, step.Count, step.BackupPath);
        foreach (var step in report.Steps.Where(s => s.Status == MigrationStatus.Ignored))
            app.Logger.LogWarning("JSON->DB migration: {Store} -- {Detail}", step.Store, step.Detail);

        // Operator ayarlari gocu repo koklerini normalize eder ve projeleri kimlik
        // servisinden okur.
        var repoRoots = new RepoRootNormalizer(app.Services.GetRequiredService<IProcessRunner>());
        var identity = app.Services.GetRequiredService<IIdentityClient>();

        // Blocks on the async migration with no cancellation token of its own; the only time limit
        // is the one inside the Registry callback.
        var operatorSettingsReport = migrator.MigrateOperatorSettingsAsync(new OperatorSettingsSources(
                LanesJsonPath: Resolve(options.LanesFile),
                RetiredRunnerTarget: LegacyLaneKeys.RetiredRunnerTarget(configuration),
                Registry: async ct =>
                {
                    // Proje listesi en fazla 15 saniye beklenir.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The linked source cancels at 15 seconds or when the migrator's token fires,
                    // whichever comes first; disposing it at the end of the callback releases its
                    // timer.
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    return await identity.ListProjectsAsync(timeout.Token);
                },
                NormalizeRepoRoot: repoRoots.NormalizeAsync),
            CancellationToken.None).GetAwaiter().GetResult();
        foreach (var step in operatorSettingsReport.Steps)
        {
            // Failed, Ignored and Recovery statuses, or any step flagged for attention, log as
            // warnings; Migrated steps log their count, detail and backup path at information.
            if (step.Status is
                    MigrationStatus.Failed or MigrationStatus.Ignored
                    or MigrationStatus.Recovery
                || step.NeedsAttention)
                app.Logger.LogWarning(
                    "Ayar tasimasi {Store}: {Status} -- {Detail}",
                    step.Store, step.Status, step.Detail);
            else if (step.Status == MigrationStatus.Migrated)
                app.Logger.LogInformation(
                    "Ayar tasimasi {Store}: {Count} kayit -- {Detail}; yedek: {Backup}",
                    step.Store, step.Count, step.Detail, step.BackupPath);
        }

        // Emekli lane anahtarlari hala ayarliysa her acilista uyarilir.
        var retired = LegacyLaneKeys.Detect(configuration);
        // Detect returns null when none of the retired lane keys is set, so no warning is logged.
        if (retired is not null)
            app.Logger.LogWarning("{RetiredLaneKeyWarning}", retired);

        // Emekli runner hedefi ve yerel Claude yolu anahtarlari icin de ayni uyari.
        var retiredRunnerTarget = LegacyLaneKeys.DetectRetiredRunnerTarget(
            configuration, app.Services.GetRequiredService<IMachineSettingsStore>().Get("runner.target.default"));
        // The stored machine setting runner.target.default is passed to the check together with
        // the configuration.
        if (retiredRunnerTarget is not null)
            app.Logger.LogWarning("{RetiredRunnerTargetWarning}", retiredRunnerTarget);

        // The seeded WSL Claude path is read from the launch defaults and the runner path store,
        // then handed to the retired-key check.
        var seededWslClaudePath = LaunchDefaults
            .WslClaudePath(options, app.Services.GetRequiredService<IRunnerPathStore>()).Value;
        var retiredLocalClaudePath = LegacyLaneKeys.DetectRetiredLocalClaudePath(
            configuration, seededWslClaudePath);
        if (retiredLocalClaudePath is not null)
            app.Logger.LogWarning("{RetiredLocalClaudePathWarning}", retiredLocalClaudePath);
    }
}

/// <summary>
/// Path is the chosen data directory. Source is Default only when the setting was null, and
/// Configured for every other value, including an empty one.
/// </summary>
public sealed record DataRootResolution(string Path, DataRootSource Source);
