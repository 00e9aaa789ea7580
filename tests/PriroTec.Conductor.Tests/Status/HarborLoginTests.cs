/*
 * Runs HarborLoginService.LoginAsync against a fake docker runner that logs every call and returns
 * a login result chosen by the test. Service builds the real status, monitor and sandbox settings
 * objects over a fresh database with sandbox.enabled set, and passes null for the measurement
 * sources the login does not use. The fake writes into this test's ran list and stdin field. That
 * lets the assertions see which docker commands ran and what went to standard input.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Sandbox;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Status;

namespace PriroTec.Conductor.Tests.Status;

public sealed class HarborLoginTests : TempDirTest
{
    /// <summary>
    /// Plain runs add the file name and first argument, and input runs add all arguments joined, so
    /// a whole login command line can be compared.
    /// </summary>
    private readonly List<string> ran = [];
    /// <summary>
    /// Last standard input handed to the fake; it stays null until a login runs.
    /// </summary>
    private string? stdin;

    // docker cagrilarini kaydeder; "login" cevabini testin verdigi sonuc belirler.
    private sealed class Docker(HarborLoginTests test, ProcessResult login) : IProcessRunner, IProcessInputRunner
    {
        public Task<ProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments, string? workingDirectory = null,
            IReadOnlyDictionary<string, string>? environment = null, Action<string>? onOutputLine = null,
            Action<string>? onErrorLine = null, CancellationToken cancellationToken = default)
        {
            test.ran.Add(fileName + " " + arguments[0]);
            // Every plain run exits 0 with version-like output, whatever the command.
            return Task.FromResult(new ProcessResult(0, "27.0.1", ""));
        }

        public Task<ProcessResult> RunWithInputAsync(string fileName, IReadOnlyList<string> arguments, string standardInput,
            CancellationToken cancellationToken)
        {
            test.ran.Add(string.Join(' ', arguments));
            test.stdin = standardInput;
            // Only the login result varies between tests, and it decides whether the login is
            // accepted or rejected.
            return Task.FromResult(login);
        }
    }

    private HarborLoginService Service(ProcessResult login)
    {
        var factory = Database(dir);
        var options = Options.Create(new ConductorOptions());
        var machine = new SqliteMachineSettingsStore(factory);
        // Sandbox is switched on in the same machine settings store that SandboxSettings receives
        // below.
        machine.Set("sandbox.enabled", "true");
        var lanes = new SqliteLaneSeatStore(factory);
        var paths = new SqliteRunnerPathStore(factory);
        var profiles = new SqliteExecutionProfileStore(factory);
        var docker = new Docker(this, login);
        // The temp folder holds no docker config file, so the probe finds no stored identity,
        // which is why a successful login still measures the item as absent.
        var probes = new StatusProbes(docker, options, windowsDockerConfigDir: dir);
        // Girisin kullanmadigi olcum kaynaklari verilmez.
        var status = new SystemStatusService(options, lanes, machine, paths, profiles, null!, null!, null!, null!, probes, null!);
        // The one fake serves as both the process runner and the input runner.
        return new HarborLoginService(status, new SystemStatusMonitor(null!, null!), docker, docker, options,
            NullLogger<HarborLoginService>.Instance, new SandboxSettings(machine, options, lanes, profiles, paths));
    }

    [Fact]
    public async Task Login_RejectedCredentialsAreReportedPerShellWithTheSecretMasked()
    {
        // Exit 1 with stderr that echoes the secret, and a username padded with spaces.
        var result = await Service(new ProcessResult(1, "", "Error response: unauthorized: incorrect username or password s3cret!"))
            .LoginAsync(new HarborLoginRequest(" robot$ci ", "s3cret!"), CancellationToken.None);

        var shell = Assert.Single(result.Shells);
        Assert.Equal(("windows", "failed", HarborLoginCodes.CredentialsRejectedCode), (shell.Shell, shell.Outcome, shell.DetailCode));
        // The secret must be masked in Detail even though the raw stderr contained it.
        Assert.DoesNotContain("s3cret!", shell.Detail);
        // A rejected login leaves nothing to re-measure.
        Assert.Empty(result.Items);
        // The username arrives trimmed in the argument list, while the secret travels only through
        // --password-stdin, as the next assertion shows.
        Assert.Equal("login registry.harbor.example --username=robot$ci --password-stdin", ran[^1]);
        Assert.Equal("s3cret!", stdin);
    }

    [Fact]
    public async Task Login_AcceptedRemeasuresTheHarborItem()
    {
        // Exit 0 counts as an accepted login in the single shell.
        var result = await Service(new ProcessResult(0, "Login Succeeded", ""))
            .LoginAsync(new HarborLoginRequest("robot", "s3cret"), CancellationToken.None);

        Assert.Equal("succeeded", Assert.Single(result.Shells).Outcome);
        // Docker config'i olmayan kabukta kimlik yok sayilir: kalem yeniden olculup bozuk doner.
        var item = Assert.Single(result.Items);
        Assert.Equal(("harbor-windows", "bozuk", HarborIdentityCodes.AbsentCode), (item.Key, item.State, item.DetailCode));
    }

    /// <summary>
    /// An empty username, one with a space and a secret with a newline each fail validation with
    /// their own code.
    /// </summary>
    [Theory]
    [InlineData("", "s", "sandbox.harbor.login.username.invalid")]
    [InlineData("bad user", "s", "sandbox.harbor.login.username.invalid")]
    [InlineData("robot", "a\nb", "sandbox.harbor.login.secret.invalid")]
    public async Task Login_InvalidInputRunsNoDocker(string username, string secret, string code)
    {
        var error = await Assert.ThrowsAsync<ConductorException>(() =>
            Service(new ProcessResult(0, "", "")).LoginAsync(new HarborLoginRequest(username, secret), CancellationToken.None));
        Assert.Equal(code, error.Code);
        // Validation throws before any docker call, so nothing was logged.
        Assert.Empty(ran);
    }
}
