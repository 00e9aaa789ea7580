/*
 * Checks StatusProbes against a FakeProcess whose answer depends on the command and its arguments,
 * with the Windows docker config directory set to the temp folder. The cases cover judging
 * versions against a minimum, a process that cannot start, counting leftover runtime containers
 * and networks, and checking a registered registry identity against the registry.
 */
using Microsoft.Extensions.Options;
using PriroTec.AgentCli;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Status;

namespace PriroTec.Conductor.Tests.Status;

public sealed class StatusProbesTests : TempDirTest
{
    // Komut adina gore cevap veren surec kosucusu; cevabi olmayan komut baslatilamamis sayilir.
    private StatusProbes Probes(Func<string, IReadOnlyList<string>, ProcessResult> answer) =>
        new(new FakeProcess(answer), Options.Create(new ConductorOptions()), windowsDockerConfigDir: dir);

    /// <summary>
    /// 2.49.0 meets SystemStatusService.GitMinimumVersion and 2.39.2 does not; a non-zero exit is
    /// bozuk, while output without a readable version is olculemedi.
    /// </summary>
    [Theory]
    [InlineData(0, "git version 2.49.0.windows.1", "saglikli")]
    [InlineData(0, "git version 2.39.2", "bozuk")]
    [InlineData(128, "", "bozuk")]
    [InlineData(0, "git: unknown", "olculemedi")]
    public async Task Version_IsJudgedAgainstTheMinimum(int exit, string stdout, string state)
    {
        var result = await Probes((_, _) => new ProcessResult(exit, stdout, "")).VersionAsync(
            LaunchTarget.Windows, "git", ["--version"], SystemStatusService.GitMinimumVersion, CancellationToken.None);
        Assert.Equal(state, result.State);
    }

    [Fact]
    public async Task Version_ProcessThatCannotStartIsUnmeasuredNotBroken()
    {
        // The runner throws IOException, so the probe reports olculemedi rather than bozuk and
        // keeps the message in Detail.
        var result = await Probes((_, _) => throw new IOException("dotnet bulunamadi")).VersionAsync(
            LaunchTarget.Windows, "dotnet", ["--version"], null, CancellationToken.None);
        Assert.Equal("olculemedi", result.State);
        Assert.Contains("dotnet bulunamadi", result.Detail);
    }

    [Fact]
    public async Task Leaks_CountOnlyAgentRuntimeContainersAndNetworks()
    {
        // ps gets containers and any other command gets networks; web and bridge are ignored, and
        // only the agent-runtime entries are counted.
        var probes = Probes((_, args) => new ProcessResult(0, args[0] == "ps"
            ? "web\nagent-runtime-job-7\nagent-runtime-proxy-7\n" : "bridge\nagent-runtime-net-7\n", ""));
        var result = await probes.LeakedResourcesAsync(LaunchTarget.Windows, CancellationToken.None);
        Assert.Equal("bozuk", result.State);
        // Detail begins with the counts followed by the names in parentheses: two containers and
        // one network.
        Assert.StartsWith("2 container (agent-runtime-job-7, agent-runtime-proxy-7), 1 ag (agent-runtime-net-7)", result.Detail);
    }

    [Fact]
    public async Task Harbor_RegisteredIdentityIsCheckedAgainstTheRegistry()
    {
        // The config key has mixed case, a scheme and a /v2/ path, yet the probe still matches it
        // to the registry it checks.
        File.WriteAllText(Path.Combine(dir, "config.json"),
            """{"auths":{"https://Registry.Harbor.Example/v2/":{"auth":"dXNlcjpwYXNz"}}}""");
        var asked = new List<string>();
        var result = await Probes((file, args) =>
        {
            asked.Add(file + " " + string.Join(' ', args));
            return new ProcessResult(0, "{}", "");
        }).HarborAsync(LaunchTarget.Windows, CancellationToken.None);

        Assert.Equal("saglikli", result.State);
        // The probe makes one call, a raw imagetools inspect of the runtime image, and its zero
        // exit makes the item saglikli.
        Assert.Equal(["docker buildx imagetools inspect --raw registry.harbor.example/agents-prod/agent-runtime:latest"], asked);
    }
}
