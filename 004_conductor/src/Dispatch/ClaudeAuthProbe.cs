using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.Turns;
using static PriroTec.Conductor.Messages.ConductorMessages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// Asks one resolved Claude seat whether it is signed in: <c>auth status --json</c>,
/// read-only, launched the way the session driver composes it for that seat.
/// </summary>
/// <remarks>
/// <para><b>An answer or silence — and only the first is a verdict.</b>
/// <c>true</c> or <c>false</c> comes from the reply's <c>loggedIn</c> field of a
/// seat that answered. Any silence — the seat could not be resolved, could not be
/// launched, did not finish in time, or replied with nothing readable — is the
/// absence of a verdict, which is <c>null</c>, with the reason as text.</para>
/// </remarks>
public sealed class ClaudeAuthProbe
{
    /// <summary>How long one probe may run before it reads as a timeout.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    private IProcessRunner processRunner;

    private ITurnSessionDriver driver;

    private readonly TimeSpan limit;

    public ClaudeAuthProbe(IProcessRunner processRunner, ITurnSessionDriver driver, TimeSpan? timeout = null)
    {
        this.processRunner = processRunner;
        this.driver = driver;
        limit = timeout ?? DefaultTimeout;
    }

    public async Task<AuthProbeResult> ProbeAsync(LaneLaunch setup, CancellationToken ct = default)
    {
        if (!setup.Ok)
        {
            return new(null, null, Text("dispatch.auth.probe.unresolved", ("failure", setup.Failure)));
        }

        using var limited = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limited.CancelAfter(limit);

        try
        {
            var launch = driver.AuthStatus(setup);
            var ran = await processRunner.RunAsync(launch.FileName, launch.Arguments, ct: limited.Token);
            return Parse(ran.Stdout, ran.ExitCode, Tail(ran.Stderr));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new(null, null, Text("dispatch.auth.probe.timeout", ("seconds", limit.TotalSeconds.ToString("0.#"))));
        }
        catch (Exception exception) when (ExpectedFailures.IsExpected(exception))
        {
            return new(null, null, Text("dispatch.auth.probe.failed", ("error", exception.Message)));
        }
    }

    /// <summary>
    /// Reads one reply. Static, so a test pins a captured answer without a process.
    /// </summary>
    public static AuthProbeResult Parse(string stdout, int exitCode, string stderrTail = null)
    {
        var brace = (stdout ?? "").IndexOf('{');
        if (brace < 0)
        {
            return new(null, null, Text(
                "dispatch.auth.probe.unparsed",
                ("exit", exitCode),
                ("stderr", string.IsNullOrWhiteSpace(stderrTail) ? "" : Text(
                    "dispatch.auth.probe.unparsed#part.stderr",
                    ("stderr", stderrTail)))));
        }

        try
        {
            using var document = JsonDocument.Parse(stdout[brace..]);
            var root = document.RootElement;

            if (!root.TryGetProperty("loggedIn", out var loggedIn)
                || (loggedIn.ValueKind is not JsonValueKind.True and not JsonValueKind.False))
            {
                return new(null, null, Text("dispatch.auth.probe.field.missing", ("exit", exitCode)));
            }

            var authMethod = root.TryGetProperty("authMethod", out var method)
                             && method.ValueKind == JsonValueKind.String
                ? method.GetString() : null;

            return loggedIn.GetBoolean()
                ? new(true, authMethod, null)
                : new(false, authMethod, Text("dispatch.auth.probe.logged.out"));
        }
        catch (JsonException exception)
        {
            return new(null, null, Text(
                "dispatch.auth.probe.invalid",
                ("exit", exitCode),
                ("error", exception.Message)));
        }
    }

    static string Tail(string text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim()[^Math.Min(200, text.Trim().Length)..];
}
