/*
 * Runs diagnostic probes by launching external tools (docker, the configured runner command that
 * bridges into WSL, Docker credential helpers) and turns each run into a Healthy, Broken or
 * Unmeasured result. Every process goes through RunAsync: for WSL targets it shell-quotes the
 * command into a bash -lc script for the runner, otherwise it runs the command directly.
 * RunProcessAsync applies the per-instance Timeout and converts budget expiry and expected
 * exceptions into Unmeasured results or caller-supplied ones. Probes return that failure
 * immediately and only inspect output after a completed run. The Harbor checks first read the
 * Docker config (from a Windows directory or through a WSL script), then evaluate the registry
 * record, and only a registered identity goes on to a validity check against the sandbox image.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using PriroTec.AgentCli;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Process;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Durum ekranındaki ölçümler. Her sonuç üç durumdan birini söyler: <see cref="ProbeResult.Healthy"/>
/// (çalıştı, normale uyuyor), <see cref="ProbeResult.Broken"/> (çalıştı, normal değil: gerçek İLE) ya da
/// <see cref="ProbeResult.Unmeasured"/> (çalışmadı/okunamadı: ÖLÇÜLEMEDİ). Hiçbir ölçüm ne çalışmamayı ne
/// zaman aşımını sessizce "sorun yok" YAHUT "sorun" saymaz. 0 dönmeyen ya da bütçeyi aşan çalıştırmalar
/// Broken/Unmeasured'dır, asla Healthy değil. Her çalıştırmanın bütçesi <see cref="Timeout"/>'tur.
/// </summary>
public sealed class StatusProbes
{
    /// <summary>Bir ölçüm çalıştırmasının varsayılan bütçesi.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Kimliği denetlenen registry konağı.</summary>
    public const string HarborRegistry = "registry.harbor.example";

    /// <summary>Temizlik recipe'inin yeri; leak uyarısı bu sabiti aynen basar (salt-okunur tanı, sessiz temizlik YOK).</summary>
    public const string LeakCleanupRef = "client/agent-runtime/SETUP.md D.4";

    /// <summary>Ölçüm yalnız sunucu sürümü başlık alanını ister.</summary>
    private const string ServerVersionFormat = "{{.ServerVersion}}";

    /// <summary>
    /// Only the first major.minor[.patch] run in the text is used; for example "Docker version
    /// 24.0.7, build x" gives 24, 0 and 7, and "1.2" leaves the patch group unmatched.
    /// </summary>
    private static readonly Regex VersionRx = new(@"(\d+)\.(\d+)(?:\.(\d+))?", RegexOptions.Compiled);

    /// <summary>Agent-runtime kimlik önekleriyle başlayan container/ağ; diğer container'lara DOKUNULMAZ.</summary>
    private static readonly Regex LeakedContainerRx = new(@"^agent-runtime-(job|proxy)-", RegexOptions.Compiled);

    /// <summary>
    /// Both leak patterns are anchored at the start, so a name such as "my-agent-runtime-net-1" is
    /// not counted.
    /// </summary>
    private static readonly Regex LeakedNetworkRx = new(@"^agent-runtime-(net|egress)-", RegexOptions.Compiled);

    private readonly IProcessRunner _processRunner;
    private readonly IOptions<ConductorOptions> _options;
    /// <summary>
    /// When null, every Windows config read resolves the directory from the environment again.
    /// </summary>
    private readonly string? _windowsDockerConfigDir;

    public StatusProbes(IProcessRunner processRunner, IOptions<ConductorOptions> options,
                        TimeSpan? timeout = null, string? windowsDockerConfigDir = null)
    {
        _processRunner = processRunner;
        _options = options;
        _windowsDockerConfigDir = windowsDockerConfigDir;
        // The budget applies to each process run separately, so a probe that starts two processes,
        // such as the leak check, can take up to twice this long.
        Timeout = timeout ?? DefaultTimeout;
    }

    /// <summary>Bu örnekteki ölçümlerin bütçesi.</summary>
    public TimeSpan Timeout { get; }

    /// <summary>Aracın sürümünü okur ve verilmişse en düşük sürümle karşılaştırır.</summary>
    public async Task<ProbeResult> VersionAsync(LaunchTarget shell, string command,
        IReadOnlyList<string> args, Version? minimum, CancellationToken ct)
    {
        // The label carries a "wsl: " prefix for WSL targets and appears in every message this
        // probe returns.
        var label = Describe(shell, command, args);
        var (result, failed) = await RunAsync(shell, command, args, label, ct);
        // A non-null failure means a timeout or launch error, in which case no process result
        // exists; that is why the result is dereferenced with ! afterwards.
        if (failed != null) return failed;
        if (!result!.Success)
            return ProbeResult.Broken($"{label} exit {result.ExitCode}: {FirstLine(result.Stderr, result.Stdout)}");

        // A run that exits 0 but prints no recognizable version is Unmeasured rather than Healthy
        // or Broken.
        var match = VersionRx.Match(result.Stdout);
        if (!match.Success)
            return ProbeResult.Unmeasured(label + " surum tasimadi: '" + FirstLine(result.Stdout) + "'");

        var major = int.Parse(match.Groups[1].Value);
        var minor = int.Parse(match.Groups[2].Value);
        // A missing patch becomes 0. For example, with minimum 2.31, "git version 2.30.1" yields
        // 2.30.1, which is below 2.31, so the result is Broken.
        var patch = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0;
        var found = new Version(major, minor, patch);

        // With no minimum, any parsed version counts as Healthy.
        return minimum is not null && found < minimum
            ? ProbeResult.Broken($"{label}: {found} < minimum {minimum}")
            : ProbeResult.Healthy(label + ": " + FirstLine(result.Stdout));
    }

    /// <summary>WSL'e runner komutu ile <c>--exec bash -lc true</c> üzerinden ulaşılabildiğini denetler.</summary>
    public async Task<ProbeResult> WslReachAsync(CancellationToken ct)
    {
        // The command "true" runs inside bash -lc through the runner, so only reachability and a
        // zero exit are tested.
        var (r, failed) = await RunAsync(LaunchTarget.Wsl, "true", Array.Empty<string>(), "wsl bash -lc true", ct);
        if (failed != null) return failed;
        return r!.Success
            ? ProbeResult.Healthy(_options.Value.Runner.Command + " --exec bash -lc true: exit 0")
            : ProbeResult.Broken(
                $"{_options.Value.Runner.Command} --exec bash -lc true exit {r.ExitCode}: {FirstLine(r.Stderr, r.Stdout)}");
    }

    /// <summary>Docker daemon'unun erişilebilir olduğunu sunucu sürümünü okuyarak denetler.</summary>
    public async Task<ProbeResult> DockerDaemonAsync(LaunchTarget shell, CancellationToken ct)
    {
        // Only the server version field is requested. A non-zero exit, or an empty trimmed output
        // even with exit 0, is reported as Broken.
        var args = new[] { "info", "--format", ServerVersionFormat };
        // The label shows only "docker info", without the format arguments.
        var label = Describe(shell, "docker", ["info"]);
        var (result, failed) = await RunAsync(shell, "docker", args, label, ct);
        if (failed != null) return failed;
        return result!.Success && result.Stdout.Trim().Length > 0
            ? ProbeResult.Healthy(label + ": daemon erisilebilir (server " + FirstLine(result.Stdout) + ")")
            : ProbeResult.Broken($"{label} exit {result.ExitCode}: {FirstLine(result.Stderr, result.Stdout)}");
    }

    /// <summary>Registry kimliğinin Docker config'te kayıtlı olduğunu ve kayıtlıysa geçerliliğini denetler.</summary>
    public async Task<ProbeResult> HarborAsync(LaunchTarget shell, CancellationToken ct)
    {
        // The order matters: a config read failure is returned as-is, a missing file is reported
        // as Absent, and only a "saglikli" identity proceeds to the image check, with its detail
        // passed on as the registered value.
        var where = SystemStatusService.ShellName(shell);
        var (configJson, failed) = await DockerConfigAsync(shell, ct);
        if (failed != null) return failed;
        if (configJson is null) return HarborIdentityCodes.Absent(where);
        var identity = EvaluateHarbor(configJson, where);
        return identity.State == "saglikli"
            ? await HarborValidityAsync(shell, configJson, identity.Detail, ct)
            : identity;
    }

    /// <summary>Kimlik saklı mı: config yoksa false, okunamazsa null.</summary>
    public async Task<bool?> HarborStoredAsync(LaunchTarget shell, CancellationToken ct)
    {
        // The result is tri-state: false when there is no config file, null when the config or the
        // helper cannot be read, and otherwise the stored answer.
        var (configJson, failed) = await DockerConfigAsync(shell, ct);
        if (failed != null) return null;
        return configJson is null ? false : await HarborStoredAsync(shell, configJson, ct);
    }

    private async Task<bool?> HarborStoredAsync(LaunchTarget shell, string configJson, CancellationToken ct)
    {
        HarborCredentialRecord record;
        try { record = HarborCredentialRecord.Read(configJson); } catch (JsonException) { return null; }
        // Without a credential helper, the record's inline flag answers directly. With a helper,
        // the helper's own listing decides.
        if (record.Helper is null) return record.Inline;

        var helper = record.HelperCommand;
        if (helper is null) return null;
        // The helper is started with the single argument "list". Any timeout, launch error or
        // non-zero exit yields null, not false.
        var (list, failed) = await RunAsync(shell, helper, ["list"], helper, ct);
        if (failed is not null || list is null || !list.Success)
            return null;
        return HarborCredentialRecord.Listed(list.Stdout);
    }

    /// <summary>Config'te saklı değerler; config yoksa ya da okunamazsa boş liste.</summary>
    internal async Task<IReadOnlyList<string>> HarborStoredValuesAsync(LaunchTarget shell, CancellationToken ct)
    {
        // A read failure is discarded here, so an unreadable config and a missing config both give
        // an empty list.
        var (configJson, _) = await DockerConfigAsync(shell, ct);
        return configJson is not null
            ? HarborIdentity.StoredValues(configJson)
            : Array.Empty<string>();
    }

    /// <summary>Docker config'i konuma göre okur: Windows'ta Windows profilinden, WSL'de kendi home'undan.
    /// Dosya yoksa (null, null) döner.</summary>
    private async Task<(string? Json, ProbeResult? Failed)> DockerConfigAsync(LaunchTarget shell, CancellationToken ct)
    {
        if (shell == LaunchTarget.Windows)
        {
            // An injected directory takes precedence over the DOCKER_CONFIG and profile lookup.
            var path = Path.Combine(_windowsDockerConfigDir ?? WindowsDockerConfigDir(), "config.json");
            // A missing file returns (null, null), which callers treat as "no identity", unlike a
            // read error.
            if (!File.Exists(path))
                return (null, null);
            try
            {
                return (await File.ReadAllTextAsync(path, ct), null);
            }
            catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
            {
                return (null, ProbeResult.Unmeasured("Docker config okunamadi (" + path + "): " + ex.Message));
            }
        }

        // The script honours DOCKER_CONFIG inside WSL, falling back to $HOME/.docker. It exits 3
        // when the file is absent and otherwise prints its contents.
        var (result, failed) = await RunScriptAsync(
            "f=\"${DOCKER_CONFIG:-$HOME/.docker}/config.json\"; [ -f \"$f\" ] || exit 3; cat \"$f\"",
            "wsl: Docker config okumasi", ct);
        if (failed != null) return (null, failed);
        // Exit 3 is read as "file absent". Any other non-zero exit is an Unmeasured read error.
        if (result!.ExitCode == 3) return (null, null);
        return result.Success
            ? (result.Stdout, null)
            : (null, ProbeResult.Unmeasured(
                $"WSL'de Docker config okunamadi (exit {result.ExitCode}): {FirstLine(result.Stderr)}"));
    }

    /// <summary>Sandbox image'ına registry üzerinden erişerek kayıtlı kimliğin geçerliliğini denetler.</summary>
    private async Task<ProbeResult> HarborValidityAsync(LaunchTarget shell, string configJson, string? registered, CancellationToken ct)
    {
        var where = SystemStatusService.ShellName(shell);
        var image = HarborIdentity.Image(_options.Value.Sandbox.Image);
        // A null error from RunProcessAsync means the budget ran out; the seconds are rounded up,
        // so a 2.5 s budget is reported as 3. A non-null error is the already redacted launch
        // message.
        var (result, failed) = await RunAsync(shell, "docker", HarborIdentity.Command(image), "docker buildx imagetools", ct,
            onFailure: error => error is null
                ? HarborIdentityCodes.TimedOut(where, image, (int)Math.Ceiling(Timeout.TotalSeconds))
                : HarborIdentityCodes.StartFailed(where, image, error));
        if (failed != null) return failed;
        // The stored config values are passed so the evaluation can take them into account when
        // judging the command output.
        var verdict = HarborIdentity.Evaluate(shell, image, registered, result!, HarborIdentity.StoredValues(configJson));
        // A rejection while the stored credential has meanwhile disappeared reads as absent, not rejected.
        return verdict.Coded?.Code == "sandbox.harbor.identity.rejected"
            && await HarborStoredAsync(shell, configJson, ct) is false
            ? HarborIdentityCodes.Absent(where)
            : verdict;
    }

    /// <summary>Çözülemeyen config ölçülemez sayılır (asla "yok"/"sorun yok").</summary>
    public static ProbeResult EvaluateHarbor(string configJson, string where)
    {
        // Only JsonException is caught, so a malformed config is Unmeasured while a parsed config
        // without the registry entry is Absent.
        try { return HarborCredentialRecord.Read(configJson).Registered
            ? ProbeResult.Healthy(where + ": registry.harbor.example kimligi kayitli")
            : HarborIdentityCodes.Absent(where); }
        catch (JsonException e) { return ProbeResult.Unmeasured(where + ": Docker config cozulemedi (" + e.Message + ")"); }
    }

    /// <summary>Artık kalmış agent-runtime container'larını ve ağlarını önek kuralına göre sayar;
    /// OTOMATİK temizlemez, uyarı temizlik recipe'ine işaret eder.</summary>
    public async Task<ProbeResult> LeakedResourcesAsync(LaunchTarget shell, CancellationToken ct)
    {
        // Containers are listed first, and a failure there stops the probe before networks are
        // queried. The -a flag includes stopped containers.
        var (containers, cFail) = await ListAsync(shell, ["ps", "-a", "--format", "{{.Names}}"], ct);
        if (cFail != null) return cFail;
        var (networks, nFail) = await ListAsync(shell, ["network", "ls", "--format", "{{.Name}}"], ct);
        if (nFail != null) return nFail;

        var leakedContainers = containers.Where(n => LeakedContainerRx.IsMatch(n)).ToList();
        var leakedNetworks = networks.Where(n => LeakedNetworkRx.IsMatch(n)).ToList();

        // For example, seven leaked containers and no leaked networks give "7 container (a, b, c,
        // d, e, ...), 0 ag (-) ..." as a Broken result that points to the cleanup recipe.
        return leakedContainers.Count == 0 && leakedNetworks.Count == 0
            ? ProbeResult.Healthy("sizan agent-runtime container'i ve agi yok.")
            : ProbeResult.Broken($"{leakedContainers.Count} container ({Sample(leakedContainers)}), " +
                $"{leakedNetworks.Count} ag ({Sample(leakedNetworks)}) " +
                $"sizmis; birikirse Docker ag havuzu tukenir. Temizleme (kosan is YOKKEN): {LeakCleanupRef}.");
    }

    private async Task<(IReadOnlyList<string> Names, ProbeResult? Failed)> ListAsync(
        LaunchTarget shell, string[] args, CancellationToken ct)
    {
        // The label keeps only the first two arguments, e.g. "docker ps" or "docker network ls".
        var label = Describe(shell, "docker", args.Take(2).ToArray());
        var (result, failed) = await RunAsync(shell, "docker", args, label, ct);
        if (failed != null) return ([], failed);
        // Splitting on '\n' with TrimEntries strips a trailing '\r' from CRLF output and drops
        // blank lines.
        return result!.Success
            ? (result.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), null)
            : ([],
                ProbeResult.Unmeasured($"{label} exit {result.ExitCode}: {FirstLine(result.Stderr, result.Stdout)}"));
    }

    private Task<(ProcessResult? Result, ProbeResult? Failed)> RunAsync(
        LaunchTarget shell, string command, IReadOnlyList<string> args, string label, CancellationToken ct,
        Func<string?, ProbeResult?>? onFailure = null)
    {
        // Non-WSL targets run the command directly, without the runner or shell quoting.
        if (shell != LaunchTarget.Wsl)
            return RunProcessAsync(command, args, label, ct, onFailure);
        // The command and each argument are quoted separately and joined with spaces, so the
        // script reproduces the same argument vector inside bash.
        return RunScriptAsync(string.Join(' ', new[] { command }.Concat(args).Select(WslBridge.ShellQuote)),
            label, ct, onFailure);
    }

    /// <summary>
    /// Used by RunAsync and directly by the WSL config read; the script becomes the runner's bash
    /// -lc arguments.
    /// </summary>
    private Task<(ProcessResult? Result, ProbeResult? Failed)> RunScriptAsync(
        string script, string label, CancellationToken ct, Func<string?, ProbeResult?>? onFailure = null)
        => RunProcessAsync(_options.Value.Runner.Command, WslBridge.BashLc(script), label, ct, onFailure);

    /// <summary>Süreci bütçeyle çalıştırır; zaman aşımı ve beklenen çalıştırma hataları ölçülemedi olarak döner,
    /// hata mesajı gizli değerlerden arındırılır.</summary>
    private async Task<(ProcessResult? Result, ProbeResult? Failed)> RunProcessAsync(
        string file, IReadOnlyList<string> args, string label, CancellationToken ct,
        Func<string?, ProbeResult?>? onFailure = null)
    {
        // A linked source lets the caller's token still cancel the run, while the budget cancels
        // only this linked copy.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            cts.CancelAfter(Timeout);
            var result = await _processRunner.RunAsync(file, args, null, null, null, null, cts.Token);
            return (result, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter excludes caller cancellation, which propagates, so reaching here means
            // the budget expired. A callback returning null falls back to the generic timeout
            // message.
            var failed = onFailure?.Invoke(null) ??
                ProbeResult.Unmeasured($"{label}: zaman asimi ({Timeout.TotalSeconds:0} sn); " +
                    $"'yok' degil, sonuc alinamadi.");
            return (null, failed);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            // The message is redacted before either the callback or the default Unmeasured text
            // sees it.
            var message = SecretRedaction.Apply(ex.Message);
            return (null, onFailure?.Invoke(message) ??
                ProbeResult.Unmeasured(label + " calistirilamadi: " + message));
        }
    }

    /// <summary>
    /// Used only for messages; the process itself receives the arguments unchanged.
    /// </summary>
    private static string Describe(LaunchTarget shell, string command, IReadOnlyList<string> args)
        => (shell == LaunchTarget.Wsl ? "wsl: " : string.Empty) + string.Join(' ', new[] { command }.Concat(args));

    /// <summary>Windows Docker istemcisinin config dizini: %DOCKER_CONFIG%, yoksa %USERPROFILE%\.docker.</summary>
    private static string WindowsDockerConfigDir()
    {
        // An empty DOCKER_CONFIG counts as unset.
        var fromEnv = Environment.GetEnvironmentVariable("DOCKER_CONFIG");
        return fromEnv is { Length: > 0 }
            ? fromEnv
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".docker");
    }

    /// <summary>auths anahtarından registry konağı: şema atılır, ilk '/' sınırında kesilir, küçük harfe çevrilir.</summary>
    internal static string RegistryHost(string key)
    {
        var name = key.Trim();
        var scheme = name.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) name = name[(scheme + 3)..];
        var authorityEnd = name.IndexOf('/');
        var authority = authorityEnd >= 0 ? name[..authorityEnd] : name;
        return authority.ToLowerInvariant();
    }

    /// <summary>Boş olmayan ilk çıktının ilk satırı, gizli değerlerden arındırılmış ve kısaltılmış.</summary>
    private static string FirstLine(params string?[] texts)
    {
        // The arguments are tried in order. For instance, with empty stderr and stdout "abc\ndef",
        // the result is "abc"; if every argument is null or blank, "(cikti yok)" is used.
        var text = texts.Select(t => t?.Trim()).FirstOrDefault(t => t is { Length: > 0 })
            is { } found
            ? found.Split('\n', StringSplitOptions.None)[0].Trim()
            : "(cikti yok)";
        var redacted = SecretRedaction.Apply(text);
        // Truncation happens after redaction, so the limit counts characters of the redacted text.
        return redacted.Length > 200 ? redacted[..200] + "..." : redacted;
    }

    /// <summary>
    /// At most five names are shown, with ", ..." appended when there are more. An empty list
    /// prints "-".
    /// </summary>
    private static string Sample(IReadOnlyList<string> names)
        => names.Count == 0
            ? "-"
            : string.Join(", ", names.Take(5))
                + (names.Count > 5 ? ", ..." : string.Empty);
}
