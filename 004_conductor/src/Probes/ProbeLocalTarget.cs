using PriroTec.AgentCli;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Probes;

/// <summary>Canli hedef geometrisi. <see cref="ClaudeCliLauncher"/> (WSL/pencere/sarmal komut)
/// ile LM Studio / turn / normalizer adresleri ayni L2 ayarlarindan uretilir.</summary>
public sealed record ProbeLocalTarget(string LmStudioUrl,
    string CliBaseUrl,
    string ObservationUrl,
    string AuthToken,
    bool NormalizerEnabled)
{
    /// <summary>CLI baslatma; <c>null</c> (gerekliyken) okuma aninda onkoşul atar.</summary>
    public ProbeCliLaunch? Cli { get; init; }

    /// <summary>CLI hedefi ile ayni launcher; yoksa okuma aninda hata atar.</summary>
    public ClaudeCliLauncher Launcher => Cli?.Launcher
        ?? throw new InvalidOperationException(
            "probe hedefi CLI baslatma kurulumu olmadan cozuldu");
}

/// <summary>Hedefe yazilanla ayni gerceklenmis baslatma parcalari.</summary>
public sealed record ProbeCliLaunch(ClaudeCliLauncher Launcher,
    string? Source,
    string? ExeSource);

/// <summary>Hedefi her probe istegi icin yeniden okur.
/// Coz kurali: calisma taban adresi verilmisse LM Studio icin o, yoksa L2 ayarlari;
/// Turn hedefi L2 ayarlarindan. CLI baslatma ayarlari da burada gerceklenir.</summary>
public sealed class ProbeLocalTargetResolver(
    LocalModelSettings settings,
    IOptions<ConductorOptions> options,
    IMachineSettingsStore machine,
    IRunnerPathStore runnerPaths,
    ILaneSeatStore seats,
    ClaudeTargetReader claudeTargets)
{
    /// <summary>Hedef + bu kosunun launcher'i. CLI gerekmeyen LM-only probe (modeller)
    /// icin <paramref name="launchesCli"/>=false → baslatici hic cozumlenmez.</summary>
    public ProbeLocalTarget Resolve(string? runBaseUrl, bool launchesCli = true)
        => From(settings.Read(), runBaseUrl, launchesCli ? ResolveLaunch() : null);

    /// <summary>Hedefe yazilanla ayni canli CLI baslatma.</summary>
    public LaneLaunch ResolveLaunch()
        => LaneLaunchResolver.Resolve(LaunchDefaults.Of(options.Value, machine, runnerPaths),
            seats.Load(), null, "", claudeTargets.WindowsInstall);

    /// <summary>Durum kartinin kaynagi.</summary>
    public ProbeTargetView Describe()
    {
        var local = settings.Read();
        var launch = ResolveLaunch();
        var address = local.LmStudioBaseUrl is null ? "lmstudio.base.url"
            : local.TurnBaseUrl is null ? "Conductor:McpBaseUrl" : null;
        return new ProbeTargetView(local.LmStudioBaseUrl,
            local.TurnBaseUrl,
            local.NormalizerEnabled ? local.NormalizerHostUrl : null,
            local.NormalizerEnabled,
            address is null ? null : "probe.local.target.unset",
            address,
            new ProbeCliTargetView(
                TargetName(launch.Target),
                launch.Ok ? launch.ClaudePath : null,
                launch.Ok && launch.Target is LaunchTarget.Wsl ? launch.BridgeCommand : null,
                launch.ResolvedVersion,
                launch.Source,
                launch.ExeSource,
                launch.Evidence,
                launch.Failure?.Code,
                launch.Failure?.Message));
    }

    public static ProbeLocalTarget From(LocalModelValues local, string? runBaseUrl, LaneLaunch? launch)
    {
        if (!string.IsNullOrWhiteSpace(runBaseUrl))
            local = local with { LmStudioBaseUrl = runBaseUrl.Trim().TrimEnd('/') };
        var lmStudio = local.LmStudioBaseUrl ?? throw Unset("lmstudio.base.url");
        var turn = local.TurnBaseUrl ?? throw Unset("Conductor:McpBaseUrl");
        var failure = launch?.Failure;
        if (failure is not null) throw failure.ToException();
        return new ProbeLocalTarget(lmStudio, turn, local.NormalizerEnabled ? local.NormalizerHostUrl ?? "" : "",
            local.AuthToken ?? "", local.NormalizerEnabled)
        {
            Cli = launch is null ? null
                : new ProbeCliLaunch(new ClaudeCliLauncher(launch.Target, launch.BridgeCommand, launch.ClaudePath),
                    launch.Source, launch.ExeSource),
        };
    }

    /// <summary>Window/WSL rozeti icin tek isleyis: "windows", aksi halde "wsl".</summary>
    public static string TargetName(LaunchTarget target) => target switch
    {
        LaunchTarget.Windows => "windows",
        _ => "wsl",
    };

    /// <summary>Cozumlenmemesi = red; sessiz localhost varsayilani yok.
    /// Kural: secim yok = tahmin yok = red.</summary>
    private static ConductorException Unset(string setting)
        => ProbeRejection.Unavailable("probe.local.target.unset",
            ConductorMessages.Text("probe.local.target.unset", ("setting", setting)),
            new { setting }).ToException();
}

/// <summary>Durum karti hedef icerigi; eksik adres <see cref="AddressCode"/> ve
/// <see cref="AddressSetting"/> ile bildirilir.</summary>
public sealed record ProbeTargetView(string? LmStudioUrl, string? CliBaseUrl, string? ObservationUrl,
    bool NormalizerEnabled, string? AddressCode, string? AddressSetting, ProbeCliTargetView Cli);

/// <summary>Durum kartinin CLI olgusu. Code/Message = baslatma hatasinin nedeni
/// (cozumlenmis halde null). Evidence: okunan/dogrulanan kaynak.</summary>
public sealed record ProbeCliTargetView(string Target, string? ClaudePath, string? BridgeCommand,
    string? Version, string? Source, string? ExeSource, string? Evidence, string? Code, string? Message);

/// <summary>CLI konsolu durum karti okumasi.</summary>
public static class ProbeTargetEndpoint
{
    public static IResult GetTarget(ProbeLocalTargetResolver targets)
        => Results.Ok(targets.Describe());
}
