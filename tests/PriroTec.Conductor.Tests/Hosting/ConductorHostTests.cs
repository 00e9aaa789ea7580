/*
 * Host startup checks on a temporary directory. They cover the running host answering health while
 * creating its database and logs folder, and the precedence between appsettings.json, .env and the
 * command line. They also cover the exclusive data-directory lock and the data root resolution,
 * which refuses paths under the install root.
 */
using System.Net;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;

namespace PriroTec.Conductor.Tests.Hosting;

public sealed class ConductorHostTests : TempDirTest
{
    [Fact]
    public async Task Host_OnTempDataRoot_AnswersHealth()
    {
        var data = Path.Combine(dir, "data");
        await TestHosts.RunConductorAsync(dir, async app =>
        {
            using var http = new HttpClient();
            var response = await http.GetAsync(app.Urls.Single() + "/conductor/health");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The health body is only checked for a setup field.
            Assert.Contains("\"setup\"", await response.Content.ReadAsStringAsync());
            // The data root is expected at dir/data, where starting the host creates conductor.db
            // and a logs folder.
            Assert.True(File.Exists(Path.Combine(data, "conductor.db")));
            Assert.True(Directory.Exists(Path.Combine(data, "logs")));
        });
    }

    [Fact]
    public void EnvFile_OverridesJson_CommandLineOverridesEnvFile()
    {
        File.WriteAllText(Path.Combine(dir, "appsettings.json"), """{ "Conductor": { "EvidenceProject": "json", "LanesFile": "json" } }""");
        File.WriteAllText(Path.Combine(dir, ".env"), "Conductor__EvidenceProject=env\nConductor__LanesFile=env\n");
        var host = ConductorHost.Prepare([ConductorHost.DataRootArgument(dir), "--Conductor:LanesFile=cli"], dir, ConductorInstallLayout.Development);
        var configuration = host.LoadConfiguration();
        // EnvFile is non-null because the directory holds a .env. The values were already captured
        // in configuration before they are withdrawn.
        host.EnvFile!.WithdrawFromProcess();
        // EvidenceProject is set only by JSON and .env, so env wins. LanesFile is also given on
        // the command line, which wins over both.
        Assert.Equal("env", configuration["Conductor:EvidenceProject"]);
        Assert.Equal("cli", configuration["Conductor:LanesFile"]);
    }

    [Fact]
    public void DataDirLock_RefusesSecondHolderUntilReleased()
    {
        // The first lock is held until disposed. A second Acquire on the same directory throws
        // data.dir.locked, and after release a fresh acquire succeeds.
        var first = ConductorDataDirLock.Acquire(dir);
        Assert.Equal("data.dir.locked", Assert.Throws<ConductorException>(() => ConductorDataDirLock.Acquire(dir)).Code);
        first.Dispose();
        ConductorDataDirLock.Acquire(dir).Dispose();
    }

    [Theory]
    [InlineData("install/data", InstallKind.Packaged, "install.data.inside.root")]
    [InlineData(null, InstallKind.UnrecognizedLayout, "install.layout.unrecognized")]
    public void ResolveDataRoot_RefusesInstallRoot(string? configured, InstallKind kind, string code)
    {
        // The install root is dir/install. A configured path inside it is refused, and so is a
        // missing path when the layout is unrecognized, each with the row's code.
        var install = new ConductorInstallLayout(kind, Path.Combine(dir, "install"), true, "test");
        var refused = Assert.Throws<ConductorInstallationException>(() => ConductorStartup.ResolveDataRoot(
            configured is null ? null : Path.Combine(dir, configured), dir, install, Path.Combine(dir, "local")));
        Assert.Equal(code, refused.Code);
    }

    [Theory]
    [InlineData("rel", "rel", DataRootSource.Configured)]
    [InlineData(null, "local/" + ConductorStartup.DefaultDataDirName, DataRootSource.Default)]
    public void ResolveDataRoot_PlacesDataOutsideInstall(string? configured, string expected, DataRootSource source)
    {
        var install = new ConductorInstallLayout(InstallKind.Packaged, Path.Combine(dir, "install"), true, "test");
        // A relative configured value resolves against dir. With none, the default name goes under
        // the local folder argument, and either way the directory exists afterwards.
        var resolved = ConductorStartup.ResolveDataRoot(configured, dir, install, Path.Combine(dir, "local"));
        Assert.Equal(Path.Combine(dir, expected), resolved.Path);
        Assert.Equal(source, resolved.Source);
        Assert.True(Directory.Exists(resolved.Path));
    }
}
