/*
 * Reads sandbox.enabled into a nullable flag: blank or missing gives null, a trimmed "true" in any
 * case gives true, and anything else gives false. The flag is paired with the configured sandbox
 * shell.
 */
using PriroTec.AgentCli;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Sandbox;

public sealed record SandboxSwitch(bool? Written, LaunchTarget Shell)
{
    public static SandboxSwitch Of(IMachineSettingsStore machine, ConductorOptions options)
    {
        var written = machine.Get("sandbox.enabled");
        return new SandboxSwitch(string.IsNullOrWhiteSpace(written) ? null : string.Equals(written.Trim(), "true", StringComparison.OrdinalIgnoreCase), options.Sandbox.Shell);
    }
}
