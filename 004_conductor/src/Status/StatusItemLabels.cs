/*
 * Builds the fixed set of status-check labels. Each StatusLabel pairs a key and a group with a
 * coded title and a coded measures text, and each code carries a fallback phrase plus optional
 * named parameters. Machine-wide checks are get-only static properties, built once when the class
 * is first used. Sandbox checks are factory methods that derive a per-shell key and title from the
 * shell name. The git labels read their minimum version from SystemStatusService, show it in the
 * fallback text and also pass it as a parameter.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Vm;

namespace PriroTec.Conductor.Status;

public static class StatusItemLabels
{
    // Esigin ifadesi cagri yerlerinin hepsinde ayni — tek yerde sabit.
    private static string Minimum => SystemStatusService.GitMinimumVersion.ToString();

    /// <summary>
    /// Goes through Sandbox. For shell "bash" the key becomes "docker-bash" and the title fallback
    /// becomes "Docker daemon (bash)". With a null shell both stay as written, but a shell
    /// parameter is still attached with a null value, and the group is "sandbox" in either case.
    /// </summary>
    public static StatusLabel Docker(string shell) => Sandbox(
        "docker", shell,
        "system.status.title.docker", "Docker daemon",
        CodedText.Of("system.status.measures.docker", "docker info yuvanin hedef kabugunda"));

    /// <summary>
    /// The registry host appears both inline in the fallback measures text and as a named registry
    /// parameter.
    /// </summary>
    public static StatusLabel Harbor(string shell) => Sandbox(
        "harbor", shell,
        "system.status.title.harbor", "Harbor kimligi",
        CodedText.Of("system.status.measures.harbor", "Docker config'inde registry.harbor.example girisi kayitli ve registry kimligi kabul ediyor", ("registry", "registry.harbor.example")));

    public static StatusLabel AgentRuntimeLeak(string shell) => Sandbox(
        "agent-runtime-leak", shell,
        "system.status.title.agent.runtime.leak", "Sizan agent-runtime kaynaklari",
        CodedText.Of("system.status.measures.agent.runtime.leak", "agent-runtime-* container ve ag sayisi (SETUP.md D.4)"));

    /// <summary>
    /// Wraps plain title and measures strings into codes with no parameters. Labels that need a
    /// parameter, such as the git minimum, call the constructor directly instead.
    /// </summary>
    private static StatusLabel Of(
        string key,
        string group,
        string titleCode,
        string title,
        string measuresCode,
        string measures)
        => new(
            key,
            group,
            CodedText.Of(titleCode, title),
            CodedText.Of(measuresCode, measures));

    // Sandbox kayitlari: grup sandbox, anahtar ve baslik kabuk adini tasir.
    private static StatusLabel Sandbox(string key, string shell, string titleCode, string title, CodedText measures)
        => new(
            shell is null ? key : key + "-" + shell,
            "sandbox",
            CodedText.Of(titleCode, shell is null ? title : title + " (" + shell + ")", ("shell", shell)),
            measures);

    /// <summary>
    /// A get-only static property with an initializer is evaluated once, during type
    /// initialization, so every access returns the same StatusLabel instance.
    /// </summary>
    public static StatusLabel Gateway { get; } = Of(
        "gateway", "gateway",
        "system.status.title.gateway", "Gateway (ApiBase + PAT)",
        "system.status.measures.gateway", "ayarli ve identity okumasi (tek GET) cevap veriyor");

    /// <summary>
    /// Minimum is read here during initialization. The fallback text and the minimum parameter
    /// therefore keep whatever GitMinimumVersion returned at that moment, even if it changes later.
    /// </summary>
    public static StatusLabel GitWindows { get; } = new(
        "git-windows", "arac-zinciri-windows",
        CodedText.Of("system.status.title.git.windows", "git (Windows)"),
        CodedText.Of("system.status.measures.git.windows", "git --version >= " + Minimum, ("minimum", Minimum)));

    public static StatusLabel DotnetWindows { get; } = Of(
        "dotnet-windows", "arac-zinciri-windows",
        "system.status.title.dotnet.windows", "dotnet SDK (Windows)",
        "system.status.measures.dotnet.windows", "dotnet --version (build ve kabul yuzeyi)");

    public static StatusLabel NpmWindows { get; } = Of(
        "npm-windows", "arac-zinciri-windows",
        "system.status.title.npm.windows", "npm (Windows)",
        "system.status.measures.npm.windows", "npm --version, build servisinin cozdugu komutla");

    /// <summary>
    /// Belongs to the agent-runtime group shared with ClaudeWsl, not to the Windows toolchain group
    /// used by the git, dotnet and npm labels.
    /// </summary>
    public static StatusLabel ClaudeWindows { get; } = Of(
        "claude-windows", "ajan-calisma-zamani",
        "system.status.title.claude.windows", "claude (Windows)",
        "system.status.measures.claude.windows", "claude.exe yolu, tur kapisinin cozumuyle");

    public static StatusLabel Wsl { get; } = Of(
        "wsl", "wsl",
        "system.status.title.wsl", "WSL erisimi",
        "system.status.measures.wsl", "wsl --exec bash -lc true (login kabugu kalkiyor)");

    public static StatusLabel ClaudeWsl { get; } = Of(
        "claude-wsl", "ajan-calisma-zamani",
        "system.status.title.claude.wsl", "claude (WSL)",
        "system.status.measures.claude.wsl", "WSL login PATH'inde claude --version");

    /// <summary>
    /// Sits in the wsl group beside the Wsl access check, while ClaudeWsl is grouped with the agent
    /// runtime.
    /// </summary>
    public static StatusLabel DotnetWsl { get; } = Of(
        "dotnet-wsl", "wsl",
        "system.status.title.dotnet.wsl", "dotnet (WSL)",
        "system.status.measures.dotnet.wsl", "WSL login PATH'inde dotnet --version");

    /// <summary>
    /// Built like GitWindows, so both git labels take their threshold from the same Minimum
    /// property.
    /// </summary>
    public static StatusLabel GitWsl { get; } = new(
        "git-wsl", "wsl",
        CodedText.Of("system.status.title.git.wsl", "git (WSL)"),
        CodedText.Of("system.status.measures.git.wsl", "WSL login PATH'inde git --version >= " + Minimum, ("minimum", Minimum)));

    public static StatusLabel LmStudio { get; } = Of(
        "lm-studio", "yerel-model",
        "system.status.title.lm.studio", "LM Studio",
        "system.status.measures.lm.studio", "conductor host'undan model listesi okunuyor");

    public static StatusLabel ProfileSync { get; } = Of(
        "profile-sync", "surum-esitleme",
        "system.status.title.profile.sync", "profile-sync",
        "system.status.measures.profile.sync", "dotnet tool list --global surumu, Uygula/Esitle kapisinin esigiyle");

    public static StatusLabel ConductorVersion { get; } = Of(
        "conductor-version", "surum-esitleme",
        "system.status.title.conductor.version", "Conductor surumu",
        "system.status.measures.conductor.version", "kurulu Conductor >= sunucunun destekledigi en dusuk surum (agent-ops client-versions)");

    public static StatusLabel ProfileSyncSupported { get; } = Of(
        "profile-sync-supported", "surum-esitleme",
        "system.status.title.profile.sync.supported", "profile-sync (sunucu siniri)",
        "system.status.measures.profile.sync.supported", "kurulu profile-sync >= sunucunun destekledigi en dusuk surum (agent-ops client-versions)");

    /// <summary>
    /// Although its group is sandbox, this label is built through Of rather than Sandbox. Its key
    /// and title carry no shell name, and one instance serves all shells.
    /// </summary>
    public static StatusLabel AgentRuntimeKit { get; } = Of(
        "agent-runtime-kit", "sandbox",
        "system.status.title.agent.runtime.kit", "agent-runtime kiti",
        "system.status.measures.agent.runtime.kit", "pin'li imaj yerelde ve kit dosyalari manifest hash'iyle esit (kosum oncesi dogrulamayla ayni olcum)");
    }
