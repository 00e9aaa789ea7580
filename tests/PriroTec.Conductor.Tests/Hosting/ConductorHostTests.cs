using System.Net;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;

namespace PriroTec.Conductor.Tests.Hosting;

public sealed class ConductorHostTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("conductor-host-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task Host_OnTempDataRoot_AnswersHealth()
    {
        var data = Path.Combine(root, "data");
        var host = ConductorHost.Prepare(
            [ConductorHost.DataRootArgument(data), "--Kestrel:Endpoints:Http:Url=http://127.0.0.1:0"],
            root, ConductorInstallLayout.Development);
        var app = host.Build();
        await app.StartAsync();
        try
        {
            using var http = new HttpClient();
            var response = await http.GetAsync(app.Urls.Single() + "/conductor/health");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("\"setup\"", await response.Content.ReadAsStringAsync());
            Assert.True(File.Exists(Path.Combine(data, "conductor.db")));
            Assert.True(Directory.Exists(Path.Combine(data, "logs")));
        }
        finally
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }

    [Fact]
    public void EnvFile_OverridesJson_CommandLineOverridesEnvFile()
    {
        File.WriteAllText(Path.Combine(root, "appsettings.json"), """{ "Conductor": { "EvidenceProject": "json", "LanesFile": "json" } }""");
        File.WriteAllText(Path.Combine(root, ".env"), "Conductor__EvidenceProject=env\nConductor__LanesFile=env\n");
        var host = ConductorHost.Prepare([ConductorHost.DataRootArgument(root), "--Conductor:LanesFile=cli"], root, ConductorInstallLayout.Development);
        var configuration = host.LoadConfiguration();
        host.EnvFile!.WithdrawFromProcess();
        Assert.Equal("env", configuration["Conductor:EvidenceProject"]);
        Assert.Equal("cli", configuration["Conductor:LanesFile"]);
    }

    [Fact]
    public void DataDirLock_RefusesSecondHolderUntilReleased()
    {
        var first = ConductorDataDirLock.Acquire(root);
        Assert.Equal("data.dir.locked", Assert.Throws<ConductorException>(() => ConductorDataDirLock.Acquire(root)).Code);
        first.Dispose();
        ConductorDataDirLock.Acquire(root).Dispose();
    }

    [Theory]
    [InlineData("install/data", InstallKind.Packaged, "install.data.inside.root")]
    [InlineData(null, InstallKind.UnrecognizedLayout, "install.layout.unrecognized")]
    public void ResolveDataRoot_RefusesInstallRoot(string? configured, InstallKind kind, string code)
    {
        var install = new ConductorInstallLayout(kind, Path.Combine(root, "install"), true, "test");
        var refused = Assert.Throws<ConductorInstallationException>(() => ConductorStartup.ResolveDataRoot(
            configured is null ? null : Path.Combine(root, configured), root, install, Path.Combine(root, "local")));
        Assert.Equal(code, refused.Code);
    }

    [Theory]
    [InlineData("rel", "rel", DataRootSource.Configured)]
    [InlineData(null, "local/" + ConductorStartup.DefaultDataDirName, DataRootSource.Default)]
    public void ResolveDataRoot_PlacesDataOutsideInstall(string? configured, string expected, DataRootSource source)
    {
        var install = new ConductorInstallLayout(InstallKind.Packaged, Path.Combine(root, "install"), true, "test");
        var resolved = ConductorStartup.ResolveDataRoot(configured, root, install, Path.Combine(root, "local"));
        Assert.Equal(Path.Combine(root, expected), resolved.Path);
        Assert.Equal(source, resolved.Source);
        Assert.True(Directory.Exists(resolved.Path));
    }
}
