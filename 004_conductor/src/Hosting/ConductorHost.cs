using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Persistence;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Hosting;

/// <summary>
/// Konak (<c>PriroTec.Conductor</c>) uygulamasının hazırlanışı: veri kökü, env dosyası,
/// yapılandırma, günlük, veri dizini kilidi ve başlatma/kapatma.
/// </summary>
public sealed class ConductorHost
{
    private const string DataDirKey = "Conductor:DataDir";

    private readonly WebApplicationBuilder builder;
    private readonly string[] args;
    private readonly ConductorInstallLayout install;
    private readonly DataRootResolution dataRoot;

    private ConductorHost(
        WebApplicationBuilder builder,
        string[] args,
        ConductorInstallLayout install,
        DataRootResolution dataRoot)
    {
        this.builder = builder;
        this.args = args;
        this.install = install;
        this.dataRoot = dataRoot;
    }

    /// <summary>Algılanan kurulum düzeni.</summary>
    public ConductorInstallLayout Installation => install;

    /// <summary>Veri kökü. Asla çalışma dizini değil.</summary>
    public string DataRoot => dataRoot.Path;

    /// <summary><see cref="LoadConfiguration"/> çağrılana dek <c>null</c>.</summary>
    public EnvFileResult? EnvFile { get; private set; }

    /// <summary>Dosyaya yazan günlük; başlamadan ölürse (port dolu gibi) içeriği dosyadadır.</summary>
    public ConductorFileLog? FileLog { get; private set; }

    /// <summary>Yaşam günlüğü (süreç başlatılırken döndü / bekleniyor / kapandı).</summary>
    public IDisposable? LifetimeLog { get; private set; }

    /// <summary>Başlatma hatasını veri kökündeki kayda ve varsa dosya günlüğüne yazar.</summary>
    public void RecordStartFailure(Exception failure) =>
        ConductorStartupFailure.Record(DataRoot, failure, FileLog);

    /// <summary>
    /// Başlayamayan konağı bırakır: hatayı kaydeder, konağı durdurur ve serbest bırakır.
    /// Durdurma ya da bırakma başarısız olursa günlüğe yazılır, yeniden fırlatılmaz.
    /// </summary>
    public async Task AbandonStartAsync(WebApplication app, Exception failure)
    {
        RecordStartFailure(failure);
        try
        {
            await app.StopAsync();
        }
        catch (Exception stopFailure)
        {
            app.Logger.LogError(stopFailure, "Baslatmada dusen host durdurulamadi");
        }

        try
        {
            await app.DisposeAsync();
        }
        catch (Exception disposeFailure)
        {
            FileLog?.CreateLogger("PriroTec.Conductor.Startup").LogError(disposeFailure, "Baslatmada dusen host birakilamadi");
        }
    }

    /// <summary>
    /// Veri dizini kilidini alır ve uygulamayı kurar. Kurulum çökerse kilit bırakılır ve dosya günlüğü kapatılır.
    /// </summary>
    public WebApplication Build()
    {
        var dataDirLock = ConductorDataDirLock.Acquire(DataRoot);
        try
        {
            return BuildLocked(dataDirLock);
        }
        catch
        {
            dataDirLock.Dispose();
            FileLog?.Dispose();
            FileLog = null;
            throw;
        }
    }

    private WebApplication BuildLocked(ConductorDataDirLock dataDirLock)
    {
        LoadConfiguration();
        var envFile = EnvFile!; // LoadConfiguration ya bunu atar ya kurar; null dönüş KALMADI.

        FileLog = new ConductorFileLog(Path.Combine(DataRoot, "logs"));
        builder.Logging.AddProvider(FileLog);
        var options = ConductorConfiguration.Load(builder.Configuration);
        builder.AddConductorServices(options, DataRoot);
        builder.Services.AddSingleton(_ => dataDirLock);

        var app = builder.Build();
        app.Services.GetRequiredService<ConductorDataDirLock>();
        LifetimeLog = ConductorStartup.Run(
            app, options, DataRoot, builder.Configuration,
            ConductorConfigSources.Describe(builder.Configuration, builder.Environment.EnvironmentName, install, dataRoot, envFile),
            envFile);
        ConductorEndpointMap.UseConductorPipeline(app);
        ConductorEndpointMap.MapConductorEndpoints(app);
        return app;
    }

    /// <summary>
    /// Env dosyasını bir kez yükler. Dosya okunduysa ortam değişkenleri ve komut satırı zincirin
    /// sonuna yeniden eklenir; böylece env dosyasından gelen değerler JSON dosyalarını ezer,
    /// komut satırı ise en üstte kalır.
    /// </summary>
    public IConfiguration LoadConfiguration()
    {
        if (EnvFile is not null)
        {
            return builder.Configuration;
        }

        var envFile = ConductorEnvFile.Load(
            DataRoot, ConductorEnvFile.LegacyDirectories(
                Installation.Packaged, builder.Environment.ContentRootPath, AppContext.BaseDirectory));
        EnvFile = envFile;

        if (envFile.Loaded)
        {
            builder.Configuration.AddEnvironmentVariables();
            builder.Configuration.AddCommandLine(args);
        }

        return builder.Configuration;
    }

    /// <summary>
    /// Konağı başlatır ve kapanana dek bekler. Başlatma çökerse konak bırakılır ve hata yeniden fırlatılır.
    /// </summary>
    public async Task RunAsync(WebApplication app)
    {
        try
        {
            await app.StartAsync();
        }
        catch (Exception startFailure)
        {
            await AbandonStartAsync(app, startFailure);
            throw;
        }

        try
        {
            await app.WaitForShutdownAsync();
        }
        finally
        {
            await app.DisposeAsync();
        }
    }

    public static string DataRootArgument(string dataRoot) =>
        $"--{DataDirKey}={Path.GetFullPath(dataRoot)}";

    /// <summary>
    /// Argümanlardaki veri dizini seçeneğini çıkarır ve yerine mutlak yolla tek bir tane ekler.
    /// </summary>
    public static string[] WithDataRootArgument(IReadOnlyList<string> args, string dataRoot)
    {
        var result = new List<string>(args.Count + 1);
        for (var i = 0; i < args.Count; i++)
        {
            var argument = args[i];
            // `--Conductor:DataDir yol`, `--Conductor:DataDir=yol` ve `/` ile başlayan biçimler ayıklanır.
            var dash = argument.StartsWith("--", StringComparison.Ordinal) ? argument[2..]
                : argument.StartsWith('/') ? argument[1..] : null;
            var option = dash ?? argument;
            var split = option.IndexOf('=');
            var name = split < 0 ? option : option[..split];
            if (!string.Equals(name, DataDirKey, StringComparison.OrdinalIgnoreCase))
            {
                result.Add(argument);
            }
            else if (split < 0 && dash is not null)
            {
                // Değer sonraki argümanda; o da atlanır.
                i++;
            }
            else if (split < 0)
            {
                result.Add(argument);
            }
        }
        result.Add(DataRootArgument(dataRoot));
        return [.. result];
    }

    /// <summary>
    /// Uygulama oluşturucusunu kurar, kurulum düzenini algılar ve veri kökünü çözümler.
    /// </summary>
    public static ConductorHost Prepare(
        string[] args,
        string? contentRootPath = null,
        ConductorInstallLayout? install = null,
        string? localAppDataPath = null)
    {
        ConductorMessages.Load();

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = contentRootPath,
            ApplicationName = typeof(ConductorHost).Assembly.GetName().Name
        });

        install ??= ConductorInstallation.Detect();
        var dataRoot = ConductorStartup.ResolveDataRoot(
            builder.Configuration[DataDirKey], builder.Environment.ContentRootPath, install,
            localAppDataPath ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

        return new ConductorHost(builder, args, install, dataRoot);
    }
}
