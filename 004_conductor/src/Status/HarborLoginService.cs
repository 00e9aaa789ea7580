/*
 * Logs Docker in to, or out of, the registry host in every existing sandbox shell, one shell at a
 * time, and reports an outcome per shell. Each shell first gets a probe that asks the Docker
 * server for its version, and only then runs the real command, natively or through the WSL runner
 * with bash. Every failure becomes a coded text whose process output is redacted and flattened to
 * one line. If any shell succeeded, Harbor status is measured again and the monitor's items are
 * replaced.
 */
using System.Text;
using System.Text.RegularExpressions;
using PriroTec.AgentCli;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Sandbox;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
namespace PriroTec.Conductor.Status;
public sealed class HarborLoginService
{
    /// <summary>
    /// The limit applies to each process run separately, so one shell's probe plus command can take
    /// up to twice this long.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);
    public const int MaxUsernameChars = 255;
    public const int MaxSecretChars = 4096;
    private const int MaxOutputChars = 500;
    /// <summary>
    /// The shell's status for an unknown command; the WSL probe script exits with it on purpose
    /// when docker is absent.
    /// </summary>
    private const int CommandNotFound = 127;
    /// <summary>
    /// The \A and \z anchors make the whole trimmed name match, so spaces, quotes and slashes are
    /// all rejected.
    /// </summary>
    private static readonly Regex UsernameRx = new(@"\A[A-Za-z0-9._@+$\-]+\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Checked against stderr followed by stdout; the word boundaries keep "unauthorized" from
    /// matching inside a longer word.
    /// </summary>
    private static readonly Regex RejectedRx = new(
        "\\bunauthorized\\b|incorrect username or password|authentication required",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // "Error storing/saving credentials" is the store failing after ACCEPTANCE
    // — a different fact from "Error logging in".
    private static readonly Regex StoreFailedRx = new("error (storing|saving) credentials",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex DockerMissingRx = new(
        "command 'docker' could not be found|docker: (command )?not found",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only consulted after a non-successful command to tell an unreachable daemon from an ordinary
    /// failure.
    /// </summary>
    private static readonly Regex DaemonRx = new(
        "cannot connect to the docker daemon|error during connect|is the docker daemon running|"
        + "docker desktop is (unable|not running)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex WhitespaceRx = new(@"\s+", RegexOptions.CultureInvariant);
    private readonly SystemStatusService status;
    private readonly SystemStatusMonitor monitor;
    private readonly IProcessRunner processRunner;
    private readonly IProcessInputRunner inputRunner;
    private readonly IOptions<ConductorOptions> options;
    private readonly ILogger<HarborLoginService> logger;
    private readonly SandboxSettings sandbox;

    public HarborLoginService(SystemStatusService status, SystemStatusMonitor monitor,
        IProcessRunner processRunner, IProcessInputRunner inputRunner, IOptions<ConductorOptions> options,
        ILogger<HarborLoginService> logger, SandboxSettings sandbox, TimeSpan? timeout = null)
    {
        this.status = status;
        this.monitor = monitor;
        this.processRunner = processRunner;
        this.inputRunner = inputRunner;
        this.options = options;
        this.logger = logger;
        this.sandbox = sandbox;
        // A null timeout means 60 seconds.
        Timeout = timeout ?? DefaultTimeout;
    }

    private TimeSpan Timeout { get; }

    public async Task<HarborLoginResult> LoginAsync(HarborLoginRequest request, CancellationToken ct)
    {
        // Sandbox and input checks all throw coded exceptions before any process is started.
        sandbox.RequireEnabled();
        var username = Username(request.Username);
        var secret = Secret(request.Secret);
        var conditions = status.SandboxConditions();
        // No shells is an error rather than an empty result.
        if (conditions.SandboxShells.Count == 0)
        {
            throw HarborLoginCodes.ShellsNone().ToException();
        }

        return await EachShellAsync("giris", login: true, conditions,
            (shell, name) => LoginAsync(shell, name, username, secret, ct), ct);
    }

    private async Task<CodedText?> LoginAsync(LaunchTarget shell, string name, string username,
        string secret, CancellationToken ct)
    {
        // The secret travels on stdin and never on the command line; all of its encoded forms are
        // masked in any output.
        var (result, failure) = await DockerAsync(shell, name,
            ["login", SystemStatusService.RegistryHost, $"--username={username}", "--password-stdin"],
            secret, Forms(username, secret), ct);
        if (failure is not null)
        {
            return failure;
        }
        // DockerAsync returns either a result or a failure, so result is non-null here.
        if (result!.Success)
        {
            return null;
        }
        var text = Text(result);
        var output = Redacted(result, Forms(username, secret));
        // A store error wins over a rejection phrase: "Error saving credentials: unauthorized" is
        // reported as Failed, not CredentialsRejected.
        return RejectedRx.IsMatch(text) && !StoreFailedRx.IsMatch(text)
            ? HarborLoginCodes.CredentialsRejected(name, result.ExitCode, output)
            : HarborLoginCodes.Failed(name, result.ExitCode, output);
    }

    /// <summary>
    /// Runs the per-shell delegate sequentially, where a null return means success, then logs each
    /// outcome by code only so no output reaches the log.
    /// </summary>
    private async Task<HarborLoginResult> EachShellAsync(string operation, bool login,
        StatusConditions conditions, Func<LaunchTarget, string, Task<CodedText?>> run, CancellationToken ct)
    {
        var shells = new List<HarborShellLogin>();
        var failed = new HashSet<LaunchTarget>();
        // Existing sandbox shells are iterated one at a time; credentials are per shell.
        foreach (var shell in conditions.SandboxShells)
        {
            var name = SystemStatusService.ShellName(shell);
            var failure = await run(shell, name);
            logger.LogInformation("Harbor {Operation} ({Shell}): {Outcome} {Code}", operation,
                name, failure is null ? "succeeded" : "failed", failure?.Code ?? string.Empty);
            if (failure is not null)
            {
                failed.Add(shell);
            }
            // The "succeeded" string is what the check below looks for.
            shells.Add(failure is null
                ? new HarborShellLogin(name, "succeeded", null, null, null)
                : new HarborShellLogin(name, "failed", failure.Text, failure.Code, failure.Params));
        }

        IReadOnlyList<StatusItem> items = [];
        // When every shell fails, nothing is measured and the monitor keeps its current items.
        if (shells.Any(s => s.Outcome == "succeeded"))
        {
            // Login passes the set of failed shells; logout passes an empty set.
            items = await status.MeasureHarborAsync(conditions,
                login ? failed : new HashSet<LaunchTarget>(), ct);
            monitor.Replace(items);
        }
        return new HarborLoginResult(shells, items);
    }

    /// <summary>
    /// Covers the forms a secret may be echoed in: raw, Base64, Base64 of "user:secret" as used by
    /// HTTP Basic auth, URL-encoded, and quote-escaped (a"b becomes a\"b).
    /// </summary>
    private static IReadOnlyList<string> Forms(string username, string secret) =>
        [
            secret,
            Convert.ToBase64String(Encoding.UTF8.GetBytes(secret)),
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{secret}")),
            Uri.EscapeDataString(secret),
            secret.Replace("\\", "\\\\").Replace("\"", "\\\""),
        ];

    private static string Username(string? value)
    {
        // Trimming comes first, so a name of only spaces counts as "required", not "format".
        var text = value?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            throw HarborLoginCodes.UsernameInvalid("required").ToException();
        }
        if (text.Length > MaxUsernameChars || !UsernameRx.IsMatch(text))
        {
            throw HarborLoginCodes.UsernameInvalid("format").ToException();
        }
        return text;
    }

    private static string Secret(string? value)
    {
        var text = value?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            throw HarborLoginCodes.SecretInvalid("required").ToException();
        }
        // 4097 characters, or any control character such as a tab or newline, gives "format".
        if (text.Length > MaxSecretChars || text.Any(char.IsControl))
        {
            throw HarborLoginCodes.SecretInvalid("format").ToException();
        }
        return text;
    }

    public async Task<HarborLoginResult> LogoutAsync(CancellationToken ct)
    {
        sandbox.RequireEnabled();
        var conditions = status.SandboxConditions();
        if (conditions.SandboxShells.Count == 0)
        {
            throw HarborLogoutCodes.ShellsNone().ToException();
        }

        return await EachShellAsync("cikis", login: false, conditions,
            (shell, name) => LogoutAsync(shell, name, ct), ct);
    }

    private async Task<CodedText?> LogoutAsync(LaunchTarget shell, string name, CancellationToken ct)
    {
        // Stored values are read before logout runs, while they can still be read for masking.
        var masked = await status.HarborStoredValuesAsync(shell, ct);
        var (result, failure) = await DockerAsync(shell, name, ["logout", SystemStatusService.RegistryHost],
            null, masked, ct);
        if (failure is not null)
        {
            return failure;
        }
        // The stored state decides success: if nothing is stored afterwards, the shell succeeded
        // even when docker logout exited non-zero.
        var stored = await status.HarborStoredAsync(shell, ct);
        if (stored == false)
        {
            return null;
        }
        // From here stored is true or unknown; a failing exit gives Failed, otherwise true gives
        // Remains and null gives Unmeasured.
        var output = Redacted(result!, masked);
        if (!result!.Success)
        {
            return HarborLogoutCodes.Failed(name, result.ExitCode, output);
        }
        return stored == true
            ? HarborLogoutCodes.Remains(name, output)
            : HarborLogoutCodes.Unmeasured(name, output);
    }

    private async Task<(ProcessResult? Result, CodedText? Error)> DockerAsync(LaunchTarget shell,
        string name, string[] command, string? input, IReadOnlyList<string> masked, CancellationToken ct)
    {
        // The server version query fails when the daemon is unreachable, which makes it a
        // reachability probe.
        var (probeResult, probeFailure) = await RunAsync(shell, name, masked,
            token => shell == LaunchTarget.Wsl
                ? processRunner.RunAsync(options.Value.Runner.Command,
                    WslBridge.BashLc($"command -v docker >/dev/null 2>&1 || exit {CommandNotFound}; docker version --format '{{{{.Server.Version}}}}'"),
                    cancellationToken: token)
                : processRunner.RunAsync("docker", ["version", "--format", "{{.Server.Version}}"],
                    cancellationToken: token), ct);
        if (probeFailure is not null)
        {
            return (null, probeFailure);
        }
        // A failed probe is reported as a missing Docker or a broken bridge when it matches one,
        // and as an unreachable daemon otherwise.
        if (!probeResult!.Success)
        {
            return (null, ShellFailure(shell, name, probeResult, masked)
                ?? HarborShellCodes.DaemonUnreachable(name, probeResult.ExitCode, Redacted(probeResult, masked)));
        }

        // Under WSL each token, "docker" included, is shell-quoted and joined into one bash
        // command line.
        var (file, arguments) = shell == LaunchTarget.Wsl
            ? (options.Value.Runner.Command,
                WslBridge.BashLc(string.Join(' ', command.Prepend("docker").Select(WslBridge.ShellQuote))))
            : ("docker", command.ToList());
        var (result, failure) = await RunAsync(shell, name, masked, token => input is null
            ? processRunner.RunAsync(file, arguments, cancellationToken: token)
            : inputRunner.RunWithInputAsync(file, arguments, input, token), ct);
        if (failure is not null)
        {
            return (null, failure);
        }
        if (result!.Success)
        {
            return (result, null);
        }
        // A failure that matches no shell or daemon pattern comes back as a result, so the caller
        // can classify it.
        failure = ShellFailure(shell, name, result, masked)
            ?? (DaemonRx.IsMatch(Text(result))
                ? HarborShellCodes.DaemonUnreachable(name, result.ExitCode, Redacted(result, masked)) : null);
        return failure is null ? (result, null) : (null, failure);
    }

    private static CodedText? ShellFailure(LaunchTarget shell, string name, ProcessResult result,
        IReadOnlyList<string> masked)
    {
        if (result.ExitCode == CommandNotFound || DockerMissingRx.IsMatch(Text(result)))
        {
            return HarborShellCodes.DockerMissing(name);
        }
        return BridgeFailed(shell, result)
            ? HarborShellCodes.Exited(name, result.ExitCode, Redacted(result, masked)) : null;
    }

    private async Task<(ProcessResult? Result, CodedText? Error)> RunAsync(LaunchTarget shell, string name,
        IReadOnlyList<string> masked, Func<CancellationToken, Task<ProcessResult>> run, CancellationToken ct)
    {
        // The linked source cancels on the caller's token or when the timeout passes, whichever
        // comes first.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(Timeout);
        try
        {
            var result = await run(linked.Token);
            return (result, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (null, HarborLoginCodes.TimedOut(name, (int)Timeout.TotalSeconds));
        }
        catch (Exception) when (shell == LaunchTarget.Wsl)
        {
            // Windows runner binary absent: the same shell-unavailable meaning as on Linux.
            // Host processes do not start the WSL runner.
            return (null, HarborShellCodes.DockerMissing(name));
        }
        catch (Exception ex)
        {
            // Exception messages are redacted and flattened like process output.
            return (null, HarborLoginCodes.RunFailed(name, OneLine(SecretRedaction.ApplyValues(ex.Message, masked))));
        }
    }

    internal static bool BridgeFailed(LaunchTarget shell, ProcessResult result) =>
        shell == LaunchTarget.Wsl && result.ExitCode is < 0 or > 255;

    internal static string Text(ProcessResult result) =>
        (result.Stderr + "\n" + result.Stdout).Replace("\0", string.Empty);

    private static string Redacted(ProcessResult result, IReadOnlyList<string> masked) =>
        OneLine(SecretRedaction.ApplyValues(Text(result), masked));

    /// <summary>
    /// Collapses whitespace runs to single spaces and caps the text at 500 characters plus "...",
    /// so 600 characters come out as 503; empty text becomes the localized "no output" message.
    /// </summary>
    internal static string OneLine(string redacted)
    {
        var text = WhitespaceRx.Replace(redacted, " ").Trim();
        if (text.Length == 0)
        {
            return ConductorMessages.Text("sandbox.output.none");
        }
        return text.Length <= MaxOutputChars ? text : text[..MaxOutputChars] + "...";
    }
}
